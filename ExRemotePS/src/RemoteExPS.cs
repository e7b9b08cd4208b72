/*
 * Opens a remote PowerShell session to an Exchange endpoint over WS-Management and builds and runs
 * one pipeline on it. ConnectExchRemotePowerShell must return true before any other member is
 * used, because it creates mPSh, the one PowerShell instance every method reads. Callers then add
 * a command and its parameters, call Invoke, and call Dispose to release the runspace and the
 * PowerShell object.
 */
using System;
using System.Collections.ObjectModel;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace ExRemotePS
{
    public class RemoteExPS
    {
        private PowerShell mPSh;
        public bool ConnectExchRemotePowerShell(string serverName, string userName, string password)
        {
            Uri connectionUri = new Uri(string.Format("http://{0}/powershell?serializationLevel=Full", serverName));

            PSCredential credential;
            // An empty userName passes no explicit credential to the connection.
            if (userName.Length > 0)
            {
                // PSCredential takes a SecureString, so the password is copied into one character
                // by character.
                SecureString ss = new SecureString();
                foreach (char passwordChar in password.ToCharArray())
                {
                    ss.AppendChar(passwordChar);
                }
                credential = new PSCredential(userName, ss);
            }
            else
                credential = null;

            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(connectionUri,
                                                                        "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                                                                        credential);
            connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;

            try
            {
                Runspace remoteRunspace = RunspaceFactory.CreateRunspace(connectionInfo);
                // mPSh is created only once a runspace exists, so it is still null when
                // CreateRunspace throws; Open() runs last so a failed open can still be disposed
                // through mPSh.
                if (remoteRunspace != null)
                {
                    mPSh = PowerShell.Create();
                    mPSh.Runspace = remoteRunspace;
                    remoteRunspace.Open();
                }
            }
            catch (Exception)
            {
                if (mPSh != null)
                {
                    mPSh.Runspace.Dispose();
                    mPSh.Dispose();
                }
                // Any failure to create or open the runspace is reported only as false, and the
                // exception is discarded.
                return false;
            }
            return true;
        }
        /// <summary>
        /// Needs a prior successful connection, because mPSh and its Runspace are dereferenced
        /// directly.
        /// </summary>
        public void Dispose()
        {
            mPSh.Runspace.Dispose();
            mPSh.Dispose();
        }
        public void AddCommand(string cmd)
        {
            mPSh.AddCommand(cmd);
        }

        public void AddParameter(string parameterName, string value)
        {
            // Exchの$false, $trueは、そのままAddParameter()に渡すと、
            // Trueかfalse 文字配列として作られてしまう
            if (value.StartsWith("$"))
            {
                // Lowercasing makes the match case-insensitive, so "$False" is passed as the
                // boolean false.
                value = value.ToLower();
                if (value.CompareTo("$false") == 0)
                {
                    mPSh.AddParameter(parameterName, false);
                }else
                if (value.CompareTo("$true") == 0)
                {
                    mPSh.AddParameter(parameterName, true);
                }
            }
            else
            {
                mPSh.AddParameter(parameterName, value);
            }
        }
        /// <summary>
        /// Splits "Name:value" at the first colon: "Confirm:$FALSE" gives "Confirm" and "$FALSE",
        /// added as Confirm=false; only $true or $false values are added, and input without a colon
        /// is added as a bare switch.
        /// </summary>
        public void AddParameter(string value)
        {
            int i;
            if (-1 != (i = value.IndexOf(':')))
            {
                string parameterName = value.Substring(0, i);
                // "Name:" with nothing after the colon adds nothing.
                if (value.Length - i - 1 > 0)
                {
                    string parameterValue = value.Substring(i + 1, value.Length - i - 1);
                    parameterValue = parameterValue.ToLower();
                    if (parameterValue.CompareTo("$false") == 0)
                        mPSh.AddParameter(parameterName, false);
                    else if (parameterValue.CompareTo("$true") == 0)
                        mPSh.AddParameter(parameterName, true);
                }
            }
            else
                mPSh.AddParameter(value);
        }
        public Collection<PSObject> Invoke()
        {
            // Nothing clears the added commands, so they stay in mPSh's pipeline after this call.
            return mPSh.Invoke();
        }
    }
}
