// Stand-in for the Windows credential store (CredentialManager.GetCredentials), which does not
// exist off Windows and has no served package. Compiled into the service by src/Backend.csproj.
using System;
using System.Net;

namespace GarlaVia
{
    public static class CredentialManager
    {
        /// <summary>
        /// The credential stored under target, read from the environment variables
        /// &lt;target&gt;_USERNAME and &lt;target&gt;_PASSWORD; null when they are unset.
        /// </summary>
        public static NetworkCredential GetCredentials(string target)
        {
            string userName = Environment.GetEnvironmentVariable(target + "_USERNAME");
            string password = Environment.GetEnvironmentVariable(target + "_PASSWORD");
            if (userName == null || password == null)
            {
                return null;
            }
            return new NetworkCredential(userName, password);
        }
    }
}
