namespace Helper
{
    public static class WavePolicyHelper
    {
        /// <summary>Turns the secure-logon policy on through the program's policy; false when it is not modifiable.</summary>
        public static bool TurnSecureLogonOn()
        {
            return ElviRio.Policy.Instance.EnableSecureLogin() == 0;
        }
    }
}
