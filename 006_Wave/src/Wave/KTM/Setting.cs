using System;

namespace Wave.KTM
{
	/// <summary>
	/// A setting value paired with a display caption. ToString returns the caption so the object
	/// can be listed directly.
	/// </summary>
	public class Setting
	{
		protected SettingsManager.TypeCode code;
		private Object content;
		private string caption;
		private bool isOverridden;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="c">Setting code</param>
		/// <param name="v">Setting value (content)</param>
		/// <param name="n">Setting caption</param>
		public Setting(SettingsManager.TypeCode c, Object v, string n)
		{
			this.isOverridden = false;
			this.code = c;
			this.content = v;
			this.caption = n;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="c">Setting code</param>
		/// <param name="v">Setting value (content)</param>
		/// <param name="n">Setting caption</param>
		/// <param name="r">Setting overridden by group policy</param>
		public Setting(SettingsManager.TypeCode c, Object v, string n, bool r) : this(c, v, n)
		{
			// The chained constructor first sets isOverridden to false; this assignment replaces
			// it with the caller's flag.
			this.isOverridden = r;
		}

		/// <summary>
		/// This is read-only, and the value is fixed at construction. BooleanSetting hides it with
		/// a writable bool that persists changes.
		/// </summary>
		public Object setting
		{
			get 
			{
				return this.content;
			}
		}

		/// <summary>
		/// Setting overridden by group policy
		/// </summary>
		public bool IsOverridden
		{
			get { return this.isOverridden; }
		}

		/// <summary>
		/// Setting type
		/// </summary>
		public SettingsManager.TypeCode type
		{
			get { return this.code; }
		}

		/// <summary>
		/// Expost the private caption variable
		/// </summary>
		/// <returns>The Setting caption</returns>
		public override string ToString()
		{
			return this.caption;
		}
	}
}
