/*
 * Writes the current user's name and, on Windows, the DNS domain and the account names of the
 * user's groups into user.json.
 */
using System;
using System.Security.Principal;

namespace ClientInformationTool.Modules
{
    internal class UserModule : BaseModule
    {
        public override string Name
        {
            get { return "User Information"; }
        }

        public override void Build(IDestination destination)
        {
            using (var writer = destination.CreateMetadata("user.json"))
            {
                writer.WriteStartObject();
                {
                    writer.WriteValue("name", Environment.UserName);

                    if (OperatingSystem.IsWindows())
                    {
                        // ExpandEnvironmentVariables leaves an undefined variable unchanged, so
                        // domain holds the literal %USERDNSDOMAIN% text when that variable is not
                        // set.
                        writer.WriteValue("domain", Environment.ExpandEnvironmentVariables("%USERDNSDOMAIN%"));
                        writer.WriteStartArray("groups");
                        // Each group is translated on its own, so one group that cannot be mapped
                        // does not stop the rest from being written.
                        foreach (IdentityReference group in WindowsIdentity.GetCurrent().Groups!)
                        {
                            // Groups whose SID can't be mapped to an account name throw
                            // IdentityNotMappedException and are left out.
                            NTAccount? account = null;
                            try
                            {
                                // The as cast gives null instead of throwing when the result is
                                // not an NTAccount, and the check below skips such groups.
                                account = group.Translate(typeof(NTAccount)) as NTAccount;
                            }
                            catch (IdentityNotMappedException) { }
                            if (account is not null)
                            {
                                writer.WriteArrayValue(account.Value);
                            }
                        }
                        writer.WriteEndArray();
                    }
                }
                writer.WriteEndObject();
            }
        }
    }
}
