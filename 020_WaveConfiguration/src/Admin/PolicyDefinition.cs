/*
 * Wraps one parsed POLICY and exposes its NAME, copied once at construction, as the Key by which
 * PolicyDefinitionCollection looks entries up.
 */
namespace Wave.Configuration.Admin
{
	public class PolicyDefinition
	{
		private POLICY _policy;
		private string _key;

		public PolicyDefinition(POLICY p)
		{
			this._policy = p;
			this._key = p.NAME;
		}

		public string Key
		{
			get
			{
				return this._key;
			}
		}

		public POLICY POLICY
		{
			get
			{
				return this._policy;
			}
		}
	}
}
