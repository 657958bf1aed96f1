/*
 * Judges the collected Folio CX executables and writes the results to opinion.json in three
 * sections: installer and UI registration, browser native messaging hosts, and whether Office
 * trusts each executable's signing certificate. Every section loops over the binaries list given
 * to the constructor and keys each binary's object by its file version string. The list therefore
 * needs to be filled before Build runs, and an empty list leaves the per-version objects empty.
 * Most checks read a registry key, test whether the registered file exists, and report readable
 * status text instead of raw values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ClientInformationTool.Modules
{
    class OpinionModule : BaseModule
    {
        /// <summary>
        /// Each entry pairs an executable with its version info. FileVersion becomes a JSON key,
        /// and FileMajorPart picks the version-specific registry names. Two entries with the same
        /// FileVersion write two objects under the same key.
        /// </summary>
        private IReadOnlyList<(FileInfo, FileVersionInfo)> applications;

        public OpinionModule(IReadOnlyList<(FileInfo, FileVersionInfo)> binaries)
        {
            applications = binaries;
        }

        public override string Name { get { return "Evaluation of collected information"; } }

        public override void Build(IDestination destination)
        {
            using (var writer = destination.CreateMetadata("opinion.json"))
            {
                writer.WriteStartObject();

                BuildFolioClient(writer);
                BuildNativeMessaging(writer);
                BuildOfficeExtensions(writer);

                writer.WriteEndObject();
            }
        }

        private void BuildNativeMessaging(IDestinationMetadata writer)
        {
            writer.WriteStartObject(@"nativemessaging");

            writer.WriteStartObject(@"environment");

            // The status texts treat a usable comspec interpreter as the precondition for running
            // native messaging hosts.
            var comspec = Environment.GetEnvironmentVariable("comspec");

            if (comspec != null)
            {
                // The /d switch skips the interpreter's AutoRun commands, and /c runs the echo and
                // then exits. Success needs TryExecute to return true, exit code 0, and stdout
                // equal to "test" once trailing whitespace such as the newline is removed. When
                // TryExecute returns false, the short-circuit means stdout is never trimmed.
                if (TryExecute(comspec, "/d /c echo test", out var code, out var stdout, out var stderr) && code == 0 && string.Equals("test", stdout.TrimEnd(), StringComparison.Ordinal))
                {
                    writer.WriteValue("status", "Successfully executed 'CMD.exe'!");
                }
                else
                {
                    // The exit code and both output streams are written exactly as TryExecute left
                    // them, so the report shows why the test failed.
                    writer.WriteValue("status", "Could not execute 'CMD.exe'!");
                    writer.WriteValue("errocode", code);
                    writer.WriteValue("stdout", stdout);
                    writer.WriteValue("stderr", stderr);
                }
            }
            else
            {
                writer.WriteValue("status", "Environment 'comspec' is not defined, native messaging hosts can't run!");
            }

            writer.WriteEndObject();

            writer.WriteStartObject(@"versions");

            foreach (var app in applications)
            {
                writer.WriteStartObject(app.Item2.FileVersion);

                // The host name carries the major version, for example "com.evnerix.nmhostpm24"
                // for file major part 24.
                var nmhost = string.Format(CultureInfo.InvariantCulture, "com.evnerix.nmhostpm{0:d}", app.Item2.FileMajorPart);

                writer.WriteValue("name", nmhost);

                writer.WriteStartObject("chrome");

                // Only the HKLM hive is checked for each browser. The key's value is treated as
                // the registered host path, and File.Exists returns false for a null or empty
                // value, which reports "Registered but missing!".
                if (TryGetSystemRegistry(Path.Combine(@"Software\Google\Chrome\NativeMessagingHosts", nmhost), out var reg))
                {
                    if (File.Exists(reg.Value))
                    {
                        writer.WriteValue("status", "Registered and present!");
                        writer.WriteValue("path", reg.Value);
                    }
                    else
                    {
                        writer.WriteValue("status", "Registered but missing!");
                        writer.WriteValue("path", reg.Value);
                    }
                }
                else
                {
                    writer.WriteValue("status", "Not registered!");
                }

                writer.WriteEndObject();

                writer.WriteStartObject("edge");

                if (TryGetSystemRegistry(Path.Combine(@"Software\Microsoft\Edge\NativeMessagingHosts", nmhost), out reg))
                {
                    if (File.Exists(reg.Value))
                    {
                        writer.WriteValue("status", "Registered and present!");
                        writer.WriteValue("path", reg.Value);
                    }
                    else
                    {
                        writer.WriteValue("status", "Registered but missing!");
                        writer.WriteValue("path", reg.Value);
                    }
                }
                else
                {
                    writer.WriteValue("status", "Not registered!");
                }

                writer.WriteEndObject();

                writer.WriteStartObject("firefox");

                // Firefox gets the same three-way status as Chrome and Edge; only the registry
                // root differs.
                if (TryGetSystemRegistry(Path.Combine(@"Software\Mozilla\NativeMessagingHosts", nmhost), out reg))
                {
                    if (File.Exists(reg.Value))
                    {
                        writer.WriteValue("status", "Registered and present!");
                        writer.WriteValue("path", reg.Value);
                    }
                    else
                    {
                        writer.WriteValue("status", "Registered but missing!");
                        writer.WriteValue("path", reg.Value);
                    }
                }
                else
                {
                    writer.WriteValue("status", "Not registered!");
                }

                writer.WriteEndObject();

                writer.WriteEndObject();
            }

            writer.WriteEndObject();

            writer.WriteEndObject();
        }

        private void BuildFolioClient(IDestinationMetadata writer)
        {
            writer.WriteStartObject("folioclient");

            writer.WriteStartObject("installer");

            // The upgrade code GUID is first converted to the packed form Windows Installer uses
            // for key names under UpgradeCodes. If the conversion fails or the key is absent, the
            // product counts as not installed.
            if (TryConvertGUIDToInstallerCode("{54F7F2A8-6350-46E6-A7DE-5DE1B465C9BC}", out var upgradeCode) && TryGetSystemRegistry(Path.Combine(@"SOFTWARE\Classes\Installer\UpgradeCodes\", upgradeCode), out var reg))
            {
                var values = reg.EnumerateValues().ToList();

                // Each value's name under the upgrade code is a packed product code; the first one
                // is read, so a key without values counts as not installed.
                if (values.Count > 0 && TryConvertInstallerCodeToGUID(values[0].Item1, out var productCode))
                {
                    // The product code is looked up first in the native Uninstall key, then in the
                    // WOW6432Node copy on a 64-bit OS. "installed" is true only when one of those
                    // keys has an UninstallString, and that string is reported with it.
                    if (TryGetSystemRegistry(Path.Combine(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", productCode), out reg) && reg.TryGetValue<string>("UninstallString", out var uninstaller))
                    {
                        writer.WriteValue("installed", true);
                        writer.WriteValue("uninstaller", uninstaller);
                    }
                    else if (Environment.Is64BitOperatingSystem && TryGetSystemRegistry(Path.Combine(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\", productCode), out reg) && reg.TryGetValue<string>("UninstallString", out uninstaller))
                    {
                        writer.WriteValue("installed", true);
                        writer.WriteValue("uninstaller", uninstaller);
                    }
                    else
                    {
                        writer.WriteValue("installed", false);
                    }
                }
                else
                {
                    writer.WriteValue("installed", false);
                }
            }
            else
            {
                writer.WriteValue("installed", false);
            }

            writer.WriteEndObject();

            writer.WriteStartObject("versions");

            foreach (var app in applications)
            {
                writer.WriteStartObject(app.Item2.FileVersion);

                // The full executable path is written so each version entry can be traced back to
                // its file.
                writer.WriteValue("cx", app.Item1.FullName);

                writer.WriteStartObject("ui");

                // For file major part 24 this reads HKCU SOFTWARE\Evnerix\EVNERIXFOLIOUI24. A
                // missing key reports "Never started!", and a key without a string Path value
                // reports "Not registered!". Otherwise the path is written together with whether
                // that file still exists.
                if (TryGetUserRegistry(string.Format(CultureInfo.InvariantCulture, @"SOFTWARE\Evnerix\EVNERIXFOLIOUI{0:d}", app.Item2.FileMajorPart), out var regUI))
                {
                    if (regUI.TryGetValue<string>("Path", out var path))
                    {
                        writer.WriteValue("path", path);

                        if (File.Exists(path))
                        {
                            writer.WriteValue("status", "Registered and present!");
                        }
                        else
                        {
                            writer.WriteValue("status", "Registered but no longer present!");
                        }
                    }
                    else
                    {
                        writer.WriteValue("status", "Not registered!");
                    }
                }
                else
                {
                    writer.WriteValue("status", "Never started!");
                }

                writer.WriteEndObject();

                writer.WriteEndObject();
            }

            writer.WriteEndObject();

            writer.WriteEndObject();
        }

        private void BuildOfficeExtensions(IDestinationMetadata writer)
        {
            writer.WriteStartObject("msoffice");

            foreach (var app in applications)
            {
                writer.WriteStartObject(app.Item2.FileVersion);

                try
                {
                    // Loading a certificate from a signed executable yields its Authenticode
                    // signer certificate. An unsigned or unreadable file throws, and the catch
                    // turns that into an "error" value inside this version's object.
                    using var certificate = new X509Certificate2(app.Item1.FullName);

                    writer.WriteStartObject("certificate");
                    writer.WriteValue("subject", certificate.Subject);
                    writer.WriteValue("issuer", certificate.Issuer);
                    // Both dates are converted to UTC and formatted with "u", the universal
                    // sortable pattern ending in Z.
                    writer.WriteValue("validFrom", certificate.NotBefore.ToUniversalTime().ToString("u"));
                    writer.WriteValue("validTo", certificate.NotAfter.ToUniversalTime().ToString("u"));
                    writer.WriteValue("serial", certificate.SerialNumber);
                    writer.WriteValue("thumbprint", certificate.Thumbprint);
                    writer.WriteEndObject();

                    writer.WriteStartObject("status");

                    // office365 needs the thumbprint to appear in a TrustedPublisher store.
                    // officelts calls the check without forcing it, which always returns true, so
                    // officelts reads "Valid and trusted" in both branches.
                    if (IsValid(certificate))
                    {
                        writer.WriteValue("office365", IsTrustedByOffice(certificate, true) ? "Valid and trusted" : "Valid but not trusted, extension and related features (DocProperties, etc.) will not work!");
                        writer.WriteValue("officelts", IsTrustedByOffice(certificate) ? "Valid and trusted" : "Valid but not trusted, extension and related features (DocProperties, etc.) will not work!");
                    }
                    else
                    {
                        // A certificate that is expired or not yet valid is reported as expired
                        // for office365, and no store is searched.
                        writer.WriteValue("office365", "Expired, extension and related features (DocProperties, etc.) will not work!");
                        writer.WriteValue("officelts", IsTrustedByOffice(certificate) ? "Valid and trusted" : "Expired, extension and related features (DocProperties, etc.) will not work!");
                    }

                    writer.WriteEndObject();
                }
                catch (Exception ex)
                {
                    writer.WriteValue("error", "Could not load certificate from '" + app.Item1.FullName + "': " + ex.Message);
                }

                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// NotBefore and NotAfter are local times, which matches DateTime.Now. The start is
        /// inclusive and the end is exclusive, so a certificate stops counting as valid at the
        /// exact NotAfter instant.
        /// </summary>
        private static bool IsValid(X509Certificate2 certificate)
        {
            return certificate.NotBefore <= DateTime.Now && certificate.NotAfter > DateTime.Now;
        }

        /// <summary>
        /// With forceEvaluation, the LocalMachine store is searched before the CurrentUser store,
        /// and the first case-insensitive thumbprint match returns true. Returning from inside a
        /// loop still disposes the open store through using. Without forceEvaluation the method
        /// returns true without opening any store.
        /// </summary>
        private static bool IsTrustedByOffice(X509Certificate2 certificate, bool forceEvaluation = false)
        {
            if (forceEvaluation)
            {
                using var stm = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
                stm.Open(OpenFlags.ReadOnly);

                foreach (var cert in stm.Certificates)
                {
                    if (string.Equals(cert.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                stm.Close();

                using var stu = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
                stu.Open(OpenFlags.ReadOnly);

                foreach (var cert in stu.Certificates)
                {
                    if (string.Equals(cert.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                stu.Close();

                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
