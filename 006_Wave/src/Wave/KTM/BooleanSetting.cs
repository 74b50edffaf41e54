/*
 * A Setting that keeps its value as a bool and writes each change straight to the settings store
 * as "yes" or "no". Its new property hides the base object-typed setting.
 */
using System;

namespace Wave.KTM
{
	public class BooleanSetting : Setting
	{
		private Boolean content;
		public BooleanSetting(SettingsManager.TypeCode c, Boolean v, string n) : base(c, v, n)
		{
			this.content = v;
		}

		public BooleanSetting(SettingsManager.TypeCode c, Boolean v, string n, bool r) : base(c, v, n, r)
		{
			this.content = v;
		}

		new public bool setting
		{
			get 
			{
				return this.content;
			}
			set 
			{
				this.content = value;

				if (value)
					SettingsManager.SetValue(code, "yes");
				else
					SettingsManager.SetValue(code, "no");
			}
		}
	}
}
