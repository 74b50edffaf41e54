/*
 * Thrown when BralazoManager cannot create its COM wrapper after retrying; message is fixed.
 */
using System;

namespace Wave.CredentialsEnrollmentWizard
{
    class SensorNotFoundException : Exception
    {
        public SensorNotFoundException()
            : base("a bralazo sensor was not found or there was a problem with the bralazo library")
        {
        }

    }
}
