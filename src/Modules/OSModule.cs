/*
 * Collects operating-system, processor, network and environment details into one os.json metadata
 * document. Build opens a single writer and a root object, then calls BuildSystemInfo,
 * BuildNetwork and BuildEnvironment in that order, so the root holds system, network and
 * environment members in that sequence. Each helper writes balanced start and end calls onto the
 * same shared writer. BuildSystemInfo reads version values through TryGetSystemRegistry and calls
 * BuildCPUID. BuildCPUID queries processor leaves and passes each register to
 * CPUIDFeatureBitsToString with one of the static bit-to-name tables.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ClientInformationTool.Modules
{
    internal partial class OSModule : BaseModule
    {
        public override string Name
        {
            get { return "Operating System Information"; }
        }

        /// <summary>
        /// The using block disposes the writer even if a helper throws. The helpers write named
        /// members, so they rely on the root object already being open.
        /// </summary>
        public override void Build(IDestination destination)
        {
            using (var writer = destination.CreateMetadata("os.json"))
            {
                writer.WriteStartObject();
                {
                    BuildSystemInfo(writer);
                    BuildNetwork(writer);
                    BuildEnvironment(writer);
                }
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Writes the system object with hostname, operatingsystem, processor and locale members.
        /// Each nested object is closed before the next one opens, so the end calls must stay in
        /// the same order as the start calls.
        /// </summary>
        private void BuildSystemInfo(IDestinationMetadata writer)
        {
            writer.WriteStartObject("system");
            {
                // Hostname
                writer.WriteValue("hostname", Environment.MachineName);

                // Operating System
                writer.WriteStartObject("operatingsystem");
                // The registry branch runs only when the key opens and ProductName reads as a
                // string. Otherwise reported falls back to the platform enum name and no actual
                // object is written.
                if (TryGetSystemRegistry("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", out RegKey operatingSystemRegistry) && operatingSystemRegistry.TryGetValue<string>("ProductName", out string? reportedName))
                {
                    // All three version numbers must read, and CurrentBuild, stored as a string,
                    // must parse as an integer. If any step fails, the whole actual object is
                    // skipped, while reported is still written below.
                    if (operatingSystemRegistry.TryGetValue<int>("CurrentMajorVersionNumber", out int regMajorVersion) &&
                        operatingSystemRegistry.TryGetValue<int>("CurrentMinorVersionNumber", out int regMinorVersion) &&
                        operatingSystemRegistry.TryGetValue<string>("CurrentBuild", out string? regCurrentBuildRaw) && int.TryParse(regCurrentBuildRaw, CultureInfo.InvariantCulture, out int regCurrentBuild))
                    {
                        writer.WriteStartObject("actual");
                        // A friendly name is derived only for version 10.0. Any other major or
                        // minor pair gives an actual object holding just the edition and version
                        // data.
                        if (regMajorVersion == 10 && regMinorVersion == 0)
                        {
                            // Only an InstallationType equal to Server, ignoring case, selects the
                            // server names. A missing value or any other value falls through to
                            // the client names.
                            if (operatingSystemRegistry.TryGetValue("InstallationType", out string? regInstallationType) && regInstallationType.Equals("Server", StringComparison.OrdinalIgnoreCase))
                            {
                                // Thresholds are tested from highest down and the first match
                                // wins. For example, build 19000 fails the 20348 test, passes the
                                // 17763 test and is named Windows Server 2019, while any build
                                // below 17763 is named Windows Server 2016.
                                if (regCurrentBuild >= 20348)
                                {
                                    writer.WriteValue("name", "Windows Server 2022");
                                }
                                else if (regCurrentBuild >= 17763)
                                {
                                    writer.WriteValue("name", "Windows Server 2019");
                                }
                                else
                                {
                                    writer.WriteValue("name", "Windows Server 2016");
                                }
                            }
                            else
                            {
                                // For client installs, build 22631 is at least 22000 and becomes
                                // Windows 11, while build 19045 becomes Windows 10.
                                if (regCurrentBuild >= 22000)
                                {
                                    writer.WriteValue("name", "Windows 11");
                                }
                                else
                                {
                                    writer.WriteValue("name", "Windows 10");
                                }
                            }
                        }
                        // Edition is optional; when EditionID is absent, the actual object simply
                        // lacks that member.
                        if (operatingSystemRegistry.TryGetValue("EditionID", out string? regEditionID))
                        {
                            writer.WriteValue("edition", regEditionID);
                        }
                        // The version object nests inside actual. Display is optional, but major,
                        // minor and build are always present here because the outer test required
                        // all three.
                        writer.WriteStartObject("version");
                        if (operatingSystemRegistry.TryGetValue("DisplayVersion", out string? regDisplayVersion))
                        {
                            writer.WriteValue("display", regDisplayVersion);
                        }
                        writer.WriteValue("major", regMajorVersion);
                        writer.WriteValue("minor", regMinorVersion);
                        writer.WriteValue("build", regCurrentBuild);
                        writer.WriteEndObject(); // version
                        writer.WriteEndObject(); // actual
                    }
                    // The reported member is written after actual closes, so it is a sibling of
                    // actual inside operatingsystem. When CSDVersion is present, it is appended
                    // after a space: ProductName "X" with CSDVersion "Y" gives "X Y".
                    if (operatingSystemRegistry.TryGetValue("CSDVersion", out string? regServicePack))
                    {
                        writer.WriteValue("reported", $"{reportedName} {regServicePack}");
                    }
                    else
                    {
                        writer.WriteValue("reported", reportedName);
                    }
                }
                else
                {
                    // Fallback for a failed registry lookup: the enum member name of
                    // Environment.OSVersion.Platform.
                    writer.WriteValue("reported", Enum.GetName(Environment.OSVersion.Platform));
                }
                // The version and platform members are written in both branches above.
                writer.WriteValue("version", Environment.OSVersion.VersionString);
                // Platform is the OSArchitecture enum name, such as X64 or Arm64.
                writer.WriteValue("platform", Enum.GetName(RuntimeInformation.OSArchitecture));
                writer.WriteEndObject(); // operatingsystem

                // Processor
                writer.WriteStartObject("processor");
                // The processor object is opened and closed here rather than in BuildCPUID, so an
                // early return there still leaves balanced output.
                BuildCPUID(writer);
                writer.WriteEndObject(); // processor

                // Locale
                writer.WriteStartObject("locale");
                {
                    // Taken from the current thread's culture. DisplayName is the readable form,
                    // and Name is the culture tag, such as en-US.
                    var cultureInfo = CultureInfo.CurrentCulture;
                    writer.WriteValue("name", cultureInfo.DisplayName);
                    writer.WriteValue("language", cultureInfo.Name);
                }
                writer.WriteEndObject(); // locale
            }
            writer.WriteEndObject(); // system
        }

        /// <summary>
        /// Bit-index-to-description tables, one per processor register. Keys are bit positions from
        /// 0 to 31. A set bit with no key is still reported by CPUIDFeatureBitsToString, only
        /// without a description.
        /// </summary>
        private static readonly Dictionary<int, string> CPUID_1_EDX = new() {
            { 0x00, "FPU" },
            { 0x01, "Virtual 8086 Mode Extensions" },
            { 0x02, "Debugging Extensions" },
            { 0x03, "Page Size Extension"},
            { 0x04, "Time Stamp Counter" },
            { 0x05, "MSR Registers" },
            { 0x06, "Physical Address Extension (PAE)" },
            { 0x07, "Machine Check Exception" },
            { 0x08, "CMPXCHG8 Instruction" },
            { 0x09, "APIC" },
            { 0x0B, "SYSENTER/EXIT Instructions" },
            { 0x0C, "MTR Registers" },
            { 0x0D, "PGE Flag" },
            { 0x0E, "Machine Check Archictecture" },
            { 0x0F, "CMOV Instructions" },
            { 0x10, "Page Attribute Table" },
            { 0x11, "36-Bit Page Size Extension" },
            { 0x12, "Processor Serial Number" },
            { 0x13, "CFlush Instruction" },
            { 0x15, "DS Instruction" },
            { 0x16, "ACPI" },
            { 0x17, "MMX Instruction Set" },
            { 0x18, "FXSAVE/RESTOR Instructions" },
            { 0x19, "SSE Instruction Set" },
            { 0x1A, "SSE2 Instruction Set" },
            { 0x1B, "CPU Cache Snooping" },
            { 0x1C, "Hyper Threading" },
            { 0x1D, "Overheating Protection" },
            { 0x1E, "Itanium Processor" },
            { 0x1F, "Pending Break Enable Wakeup" },
        };
        /// <summary>
        /// Consulted together with CPUID_1_EDX, and only when the highest standard leaf is at least
        /// 1.
        /// </summary>
        private static readonly Dictionary<int, string> CPUID_1_ECX = new() {
            { 0x00, "SSE3 Instruction Set" },
            { 0x01, "PCLMULQDQ Instruction" },
            { 0x02, "DTES64 Instruction" },
            { 0x03, "MONITOR/MWAIT Instructions" },
            { 0x04, "DSCPL Instruction" },
            { 0x05, "VMX (VT-x/AMD-V) Instruction Set" },
            { 0x06, "Intel Trusted Execution Technology" },
            { 0x07, "Enhanced SpeedStep" },
            { 0x08, "Thermal Monitor 2" },
            { 0x09, "SSSE3 Instruction Set" },
            { 0x0A, "L1 Context ID" },
            { 0x0B, "Silicon Debug Interface" },
            { 0x0C, "FMA3 Instruction Set" },
            { 0x0D, "CMPXCHG16B Instruction" },
            { 0x0E, "XTPR Instruction" },
            { 0x0F, "Perfomance Monitoring & Debugging" },
            { 0x11, "Process Context Identifiers" },
            { 0x12, "DMA Direct Cache Access" },
            { 0x13, "SSE4.1 Instruction Set" },
            { 0x14, "SSE4.2 Instruction Set" },
            { 0x15, "x2APIC Topology" },
            { 0x16, "MOVBE Instruction" },
            { 0x17, "POPCNT Instruction" },
            { 0x18, "APIC with Deadline" },
            { 0x19, "AES-NI Instruction Set" },
            { 0x1A, "XSAVE Instructions" },
            { 0x1B, "XSAVE Controlled by OS" },
            { 0x1C, "AVX Instruction Set" },
            { 0x1D, "F16C Instructions" },
            { 0x1E, "RDRAND Instruction" },
            { 0x1F, "Hypervisor Present" },
        };
        /// <summary>
        /// The three leaf 7 subleaf 0 tables are used only when the highest standard leaf is at
        /// least 7.
        /// </summary>
        private static readonly Dictionary<int, string> CPUID_7_0_EBX = new() {
            { 0x00, "FSGS Base Access" },
            { 0x01, "Access to MSR Enabled" },
            { 0x02, "Software Guard Extensions (SGX)" },
            { 0x03, "BMI1 Instruction Set" },
            { 0x04, "TSX Hardware Lock Elision" },
            { 0x05, "AVX2 Instruction Set" },
            { 0x06, "FDP Exception Only" },
            { 0x07, "Supervisor Mode Execution Prevention" },
            { 0x08, "BMI2 Instruction Set" },
            { 0x09, "Enhanced REP MOVSVB/STOSB Instructions" },
            { 0x0A, "INVPCID Instruction" },
            { 0x0B, "TSX Restricted Transactional Memory" },
            { 0x0C, "Resource Monitoring (Intel RDT/AMD QoS)" },
            { 0x0D, "FPU CS/DS Deprecation" },
            { 0x0E, "Intel Memory Protection Extensions (MPX)" },
            { 0x10, "AVX-512 Foundation Instruction Set" },
            { 0x11, "AVX-512 Double-/Quadword Instruction Set" },
            { 0x12, "RDSEED Instruction" },
            { 0x13, "ADX Instruction Set" },
            { 0x14, "Supervisor Mode Access Prevention" },
            { 0x15, "AVX-512 Integer FMA Instruction Set" },
            { 0x17, "CLFLUSHOPT Instruction" },
            { 0x18, "CLWB Instruction" },
            { 0x19, "Intel Processor Trace" },
            { 0x1A, "AVX-512 Prefetch Instruction Set" },
            { 0x1B, "AVX-512 Exponential & Reciprocal Instruction Set" },
            { 0x1C, "AVX-512 Conflict Detection Instruction Set" },
            { 0x1D, "Secure Hash Algorithm (SHA) Instruction Set" },
            { 0x1E, "AVX-512 Byte & Word Instruction Set" },
            { 0x1F, "AVX-512 Vector Length Instruction Set" },
        };
        private static readonly Dictionary<int, string> CPUID_7_0_ECX = new() {
            { 0x00, "PREFETCHWT1 Instruction" },
            { 0x01, "AVX-512 Vector BMI1 Instruction Set" },
            { 0x02, "User Mode Instruction Prevention" },
            { 0x03, "Memory Protection for User Mode" },
            { 0x04, "Memory Protection for User Mode Controlled by OS" },
            { 0x05, "User Mode Monitor/Wait Instructions" },
            { 0x06, "AVX-512 Vector BMI2 Instruction Set" },
            { 0x07, "Control Flow Enforcment Shadow Stack" },
            { 0x08, "Galois Field Instruction Set" },
            { 0x09, "Vector AES-NI Instruction Set" },
            { 0x0A, "CLMUL Instruction Set" },
            { 0x0B, "AVX-512 Vector Neural Network Instruction Set" },
            { 0x0C, "AVX-512 BITALG Instruction Set" },
            { 0x0D, "TME MSR Registers" },
            { 0x0E, "AVX-512 Vector POPCNT for Double-/Quadword Instruction Set" },
            { 0x10, "57-Bit Addressing" },
            { 0x16, "Processor ID Read Access" },
            { 0x17, "Key Locker" },
            { 0x18, "Bus Lock Detection" },
            { 0x19, "Cache Line Demotion" },
            { 0x1B, "MOVDIRI Instruction" },
            { 0x1C, "MOVDIR64B Instruction" },
            { 0x1D, "Enqueue Store Instructions" },
            { 0x1E, "SGX Launch Configuration Instructions" },
            { 0x1F, "Memory Protetion for Supervisor Mode" },
        };
        private static readonly Dictionary<int, string> CPUID_7_0_EDX = new() {
            { 0x00, "Intel SGX Remote Attestation" },
            { 0x02, "AVX-512 4-Register Neural Network Instruction Set" },
            { 0x03, "AVX-512 4-Register FMA Instruction Set" },
            { 0x04, "Fast REP MOSBV Instruction" },
            { 0x05, "User Mode Inter-Processor Interrupts" },
            { 0x08, "AVX-512 VP2 Intersect for Double-/Quadword Instruction Set" },
            { 0x09, "Special Register Buffer Data Sampling Mitigations" },
            { 0x0A, "VERW Instruction Clears Buffers" },
            { 0x0B, "All Intel TSX Transactions are Aborted" },
            { 0x0D, "Intel TSX Force Abort MSR Registers" },
            { 0x0E, "SERIALIZE Instruction" },
            { 0x0F, "big.LITTLE Architecture (Performance & Efficency Cores)" },
            { 0x10, "TSXLDTRK Instruction" },
            { 0x12, "Memory Encryption Instructions" },
            { 0x13, "Last Branch Records" },
            { 0x14, "Control Flow Enforcement Indirect Branch Tracking" },
            { 0x16, "AMX for bfloat16 Instruction Set" },
            { 0x17, "AVX-512 16-Bit Floating Point Instruction Set" },
            { 0x18, "AMX Instruction Set" },
            { 0x19, "AMX for int8 Instruction Set" },
            { 0x1A, "Indirect Branch Restricted Speculation (IBRS) & Indirect Branch Prediction Barrier (IBPB)" },
            { 0x1B, "Single Thread IBRS & IBPB" },
            { 0x1C, "L1Data Cache Flush MSR Registers" },
            { 0x1D, "SPECTR Mitigation List MSR Registers" },
            { 0x1E, "SPECTR Mitigation Activation MSR Registers" },
            { 0x1F, "Speculative Store Bypass Disable" },
        };
        /// <summary>
        /// The leaf 7 subleaf 1 tables are used only when subleaf 0 reports at least one further
        /// subleaf in EAX.
        /// </summary>
        private static readonly Dictionary<int, string> CPUID_7_1_EAX = new() {
            { 0x03, "RAOINT Instructions" },
            { 0x04, "AVX(-VNNI) Vector Neural Network Instruction Set" },
            { 0x05, "AVX-512 bfloat16 Instruction Set" },
            { 0x06, "Linear Address Space Separation" },
            { 0x07, "CMPccXADD Instructions" },
            { 0x08, "Architectural Performance Monitoring" },
            { 0x0A, "Optimized 0-Byte MOVSB" },
            { 0x0B, "Optimized 0-Byte STOSB" },
            { 0x0C, "Optimized 0-Byte CMPSB & SCASB" },
            { 0x11, "Flexible Return & Event Delivery" },
            { 0x12, "LKGS Instruction" },
            { 0x13, "WRMSRNS Instruction" },
            { 0x15, "AMX 16-Bit Floating Point Instruction Set" },
            { 0x16, "HRESET Instruction & MSR Registers" },
            { 0x17, "AVX Integer FMA Instruction Set" },
            { 0x1A, "Linear Address Masking" },
            { 0x1B, "RDMSRLIST & WRMSRLIST Instructions & MSR Registers" },
        };
        private static readonly Dictionary<int, string> CPUID_7_1_EBX = new() {
            { 0x00, "IA32_PPIN(_CTL) MSR Registers" },
        };
        private static readonly Dictionary<int, string> CPUID_7_1_EDX = new() {
            { 0x04, "AVX(-VNNI) Vector Neural Network for int8 Instruction Set" },
            { 0x05, "AVX Neural Engine Convert Instruction Set" },
            { 0x08, "AMX Complex Tiles Instruction Set" },
            { 0x0E, "PREFETCHIT0/1 Instructions" },
            { 0x12, "Control Flow Enforcement Supervisor Shadow Stacks" },
        };
        /// <summary>
        /// Many low bits repeat the leaf 1 EDX names, so the same feature can appear in the output
        /// under both the 1.EDX and 80000001.EDX labels.
        /// </summary>
        private static readonly Dictionary<int, string> CPUID_80000001_EDX = new() {
            { 0x00, "FPU" },
            { 0x01, "Virtual 8086 Mode Extensions" },
            { 0x02, "Debugging Extensions" },
            { 0x03, "Page Size Extension"},
            { 0x04, "Time Stamp Counter" },
            { 0x05, "MSR Registers" },
            { 0x06, "Physical Address Extension (PAE)" },
            { 0x07, "Machine Check Exception" },
            { 0x08, "CMPXCHG8 Instruction" },
            { 0x09, "APIC" },
            { 0x0B, "SYSCALL & SYSRET Instructions" },
            { 0x0C, "MTR Registers" },
            { 0x0D, "PGE Flag" },
            { 0x0E, "Machine Check Archictecture" },
            { 0x0F, "CMOV Instructions" },
            { 0x10, "Page Attribute Table" },
            { 0x11, "36-Bit Page Size Extension" },
            { 0x13, "SMP Enabled" },
            { 0x14, "W^X Support" },
            { 0x16, "MMXext Instruction Set" },
            { 0x17, "MMX Instruction Set" },
            { 0x18, "FXSAVE & FXRESTOR Instructions" },
            { 0x19, "FXSAVE & FXRESTOR Optimizations" },
            { 0x1A, "Gigabyte pages" },
            { 0x1B, "RDTSCP Instruction" },
            { 0x1D, "AMD64 Enabled (Long Mode)" },
            { 0x1E, "Extended 3DNow! Instruction Set" },
            { 0x1F, "3DNow! Instruction Set" },
        };
        /// <summary>
        /// Read only when the highest extended leaf reported by BuildCPUID is at least 0x80000001.
        /// </summary>
        private static readonly Dictionary<int, string> CPUID_80000001_ECX = new() {
            { 0x00, "LAHF & SAHF Instructions for AMD64" },
            { 0x01, "Legacy Hyperthreading" },
            { 0x02, "Secure Virtual Machine (AMD-SVM)" },
            { 0x03, "Extended APIC" },
            { 0x04, "Legacy CR8" },
            { 0x05, "LZCNT & POPCNT Instructions" },
            { 0x06, "SSE4a Instruction Set" },
            { 0x07, "Misaligned SSE Mode" },
            { 0x08, "3DNow! Prefetch Instruction Set" },
            { 0x09, "OS Visible Workaround" },
            { 0x0A, "Instruction Based Sampling" },
            { 0x0B, "XOP Instruction Set" },
            { 0x0C, "SKINIT & STGI Instructions" },
            { 0x0D, "Watchdog Timer" },
            { 0x0F, "Lightweight Profiling" },
            { 0x10, "FMA4 Instruction Set" },
            { 0x11, "Translation Cache Extension" },
            { 0x13, "NodeID MSR Registers" },
            { 0x15, "BMI Trailing Bit Manipulation Instruction Set" },
            { 0x16, "Topology Extensions" },
            { 0x17, "Per Core Performance Counters" },
            { 0x18, "NB Performance Counters" },
            { 0x1A, "Data Breakpoint Extensions" },
            { 0x1B, "Performance TSC" },
            { 0x1C, "L2I Perfomance Counters" },
            { 0x1D, "MONITORX & MWAITX Instructions" },
            { 0x1E, "Address Mask Extensions" },
        };

        /// <summary>
        /// Writes one object per non-loopback interface inside a network object. Each object is
        /// keyed by the interface name and holds type, status, speed, an optional MAC address, IP
        /// addresses, DNS data and gateways.
        /// </summary>
        private void BuildNetwork(IDestinationMetadata writer)
        {
            // Holds 17 chars: six bytes as two hex digits each, plus five colon separators (6 * 3
            // - 1). It is allocated once and reused for every interface, which works because each
            // 6-byte address overwrites all 17 positions.
            Span<char> macAddressCharBuffer = stackalloc char[6 * 3 - 1];
            writer.WriteStartObject("network");
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue; // skip loopback interface
                }

                // The interface name becomes the property name of this object.
                writer.WriteStartObject(networkInterface.Name);
                {
                    // Type, speed and status
                    writer.WriteValue("type", Enum.GetName(networkInterface.NetworkInterfaceType));
                    writer.WriteValue("status", Enum.GetName(networkInterface.OperationalStatus));
                    // Speed is the value NetworkInterface reports, in bits per second.
                    writer.WriteValue("speed", networkInterface.Speed);

                    // MAC Address
                    var macAddress = networkInterface.GetPhysicalAddress().GetAddressBytes();
                    // Only 6-byte addresses are formatted. An interface with an empty or
                    // differently sized address gets no macAddress member.
                    if (macAddress.Length == 6)
                    {
                        for (int i = 0; i < macAddress.Length; i++)
                        {
                            // Each byte is written at offset i * 3 as two lowercase hex digits.
                            // The slice always has room for both digits, so the result is
                            // discarded. For example, bytes 0x00 and 0x1A begin the text "00:1a:".
                            _ = macAddress[i].TryFormat(macAddressCharBuffer.Slice(i * 3), out int _, "x2");
                            // No colon follows the last byte. Its two digits end at index 16, the
                            // final slot of the buffer.
                            if (i < macAddress.Length - 1)
                            {
                                macAddressCharBuffer[i * 3 + 2] = ':';
                            }
                        }
                        writer.WriteValue("macAddress", macAddressCharBuffer);
                    }

                    var ipProperties = networkInterface.GetIPProperties();

                    // IP addresses
                    writer.WriteStartArray("ip");
                    {
                        // Each unicast address becomes an unnamed object in the ip array.
                        foreach (var ipAddress in ipProperties.UnicastAddresses)
                        {
                            writer.WriteStartObject();
                            writer.WriteValue("address", ipAddress.Address.ToString());
                            if (ipAddress.Address.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                writer.WriteValue("type", "ipv4");
                                // Only IPv4 entries get a mask member.
                                writer.WriteValue("mask", ipAddress.IPv4Mask.ToString());
                            }
                            else if (ipAddress.Address.AddressFamily is System.Net.Sockets.AddressFamily.InterNetworkV6)
                            {
                                writer.WriteValue("type", "ipv6");
                            }
                            else
                            {
                                // Families other than IPv4 and IPv6 are written under their
                                // AddressFamily enum name.
                                writer.WriteValue("type", Enum.GetName(ipAddress.Address.AddressFamily));
                            }
                            writer.WriteEndObject();
                        }
                    }
                    writer.WriteEndArray();

                    // DNS addresses and suffix
                    writer.WriteStartArray("dns");
                    {
                        foreach (var entry in ipProperties.DnsAddresses)
                        {
                            // DNS server addresses are written as plain strings, not objects.
                            writer.WriteArrayValue(entry.ToString());
                        }
                    }
                    writer.WriteEndArray();
                    writer.WriteValue("dnssuffix", ipProperties.DnsSuffix);

                    // Gateway (AKA first router in route table)
                    writer.WriteStartArray("gateway");
                    {
                        // Each gateway address is written as its string form.
                        foreach (var entry in ipProperties.GatewayAddresses)
                        {
                            writer.WriteArrayValue(entry.Address.ToString());
                        }
                    }
                    writer.WriteEndArray();
                } writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes each environment variable whose key and value convert to strings as a name/value
        /// object in the environment array.
        /// </summary>
        private void BuildEnvironment(IDestinationMetadata writer)
        {
            writer.WriteStartArray("environment");
            var rawEnvironmentVariables = Environment.GetEnvironmentVariables();
            foreach (var key in rawEnvironmentVariables.Keys)
            {
                // The null! placeholders let the finally block see which conversions finished. If
                // ToString throws, name or value stays null and that entry is skipped.
                string name = null!;
                string value = null!;
                try
                {
                    name = key.ToString()!;
                    value = rawEnvironmentVariables[key]!.ToString()!;
                }
                catch { }
                finally
                {
                    // Entries with an empty name or a null value are dropped, but an empty value
                    // string is still written.
                    if (!string.IsNullOrEmpty(name) && (value is not null))
                    {
                        writer.WriteStartObject();
                        writer.WriteValue("name", name);
                        writer.WriteValue("value", value);
                        writer.WriteEndObject();
                    }
                }
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Writes the vendor, the brand name and the feature bits of an x86 processor; other
        /// processors leave the object empty. Each register is labelled with its leaf, e.g.
        /// "7.0.EBX:5 (AVX2 Instruction Set)".
        /// </summary>
        private void BuildCPUID(IDestinationMetadata writer)
        {
            if (!X86Base.IsSupported)
            {
                return;
            }

            // Registers hold four ASCII characters each, lowest byte first.
            Span<byte> text = stackalloc byte[48];

            // Leaf 0 returns the highest standard leaf in EAX and the 12-byte vendor text across
            // EBX, EDX and ECX. That is why the writes follow that order rather than register
            // order.
            var (maxLeaf, ebx, ecx, edx) = X86Base.CpuId(0, 0);
            BinaryPrimitives.WriteInt32LittleEndian(text, ebx);
            BinaryPrimitives.WriteInt32LittleEndian(text.Slice(4), edx);
            BinaryPrimitives.WriteInt32LittleEndian(text.Slice(8), ecx);
            // Only the first 12 bytes hold the vendor; the rest of the buffer is reused for the
            // brand text below.
            writer.WriteValue("vendor", Encoding.ASCII.GetString(text.Slice(0, 12)));

            // Leaf 0x80000000 reports the highest extended leaf in EAX. The unchecked cast is
            // needed because 0x80000000 exceeds int.MaxValue. The result is compared as uint
            // because, as an int, 0x80000004 is negative and a signed test would fail.
            var maxExtendedLeaf = (uint)X86Base.CpuId(unchecked((int)0x80000000), 0).Eax;
            if (maxExtendedLeaf >= 0x80000004)
            {
                // Leaves 0x80000002 to 0x80000004 each return 16 brand bytes in EAX, EBX, ECX and
                // EDX. Together the three leaves fill all 48 bytes and overwrite the vendor bytes.
                for (int i = 0; i < 3; i++)
                {
                    var (a, b, c, d) = X86Base.CpuId(unchecked((int)0x80000002) + i, 0);
                    BinaryPrimitives.WriteInt32LittleEndian(text.Slice(i * 16), a);
                    BinaryPrimitives.WriteInt32LittleEndian(text.Slice(i * 16 + 4), b);
                    BinaryPrimitives.WriteInt32LittleEndian(text.Slice(i * 16 + 8), c);
                    BinaryPrimitives.WriteInt32LittleEndian(text.Slice(i * 16 + 12), d);
                }
                // Trailing NUL padding and surrounding spaces are trimmed from the brand text.
                writer.WriteValue("name", Encoding.ASCII.GetString(text).Trim('\0', ' '));
            }

            writer.WriteStartArray("features");
            // Leaf 1 is queried only if leaf 0 reports it. The ecx and edx variables from the
            // vendor query are reused here.
            if (maxLeaf >= 1)
            {
                (_, _, ecx, edx) = X86Base.CpuId(1, 0);
                CPUIDFeatureBitsToString(writer, edx, CPUID_1_EDX, "1.EDX");
                CPUIDFeatureBitsToString(writer, ecx, CPUID_1_ECX, "1.ECX");
            }
            if (maxLeaf >= 7)
            {
                (var maxSubLeaf, ebx, ecx, edx) = X86Base.CpuId(7, 0);
                CPUIDFeatureBitsToString(writer, ebx, CPUID_7_0_EBX, "7.0.EBX");
                CPUIDFeatureBitsToString(writer, ecx, CPUID_7_0_ECX, "7.0.ECX");
                CPUIDFeatureBitsToString(writer, edx, CPUID_7_0_EDX, "7.0.EDX");
                if (maxSubLeaf >= 1)
                {
                    (var eax, ebx, _, edx) = X86Base.CpuId(7, 1);
                    CPUIDFeatureBitsToString(writer, eax, CPUID_7_1_EAX, "7.1.EAX");
                    CPUIDFeatureBitsToString(writer, ebx, CPUID_7_1_EBX, "7.1.EBX");
                    CPUIDFeatureBitsToString(writer, edx, CPUID_7_1_EDX, "7.1.EDX");
                }
            }
            // The extended feature leaf is gated by the highest extended leaf read earlier. It
            // runs even when the brand text was not written.
            if (maxExtendedLeaf >= 0x80000001)
            {
                (_, _, ecx, edx) = X86Base.CpuId(unchecked((int)0x80000001), 0);
                CPUIDFeatureBitsToString(writer, edx, CPUID_80000001_EDX, "80000001.EDX");
                CPUIDFeatureBitsToString(writer, ecx, CPUID_80000001_ECX, "80000001.ECX");
            }
            writer.WriteEndArray(); // features
        }

        /// <summary>
        /// Appends one string per set bit, lowest bit first, labelled with the register name. Bits
        /// found in the table get their description in parentheses. For example, bits 0x21 with the
        /// 7.0.EBX table give "7.0.EBX:0 (FSGS Base Access)" and "7.0.EBX:5 (AVX2 Instruction
        /// Set)".
        /// </summary>
        private void CPUIDFeatureBitsToString(IDestinationMetadata writer, int bits, IReadOnlyDictionary<int, string> translation, string register)
        {
            for (int i = 0; i < 32; i++)
            {
                // For i = 31, 1 << i is int.MinValue, and the AND test still detects the sign bit.
                if ((bits & (1 << i)) != 0)
                {
                    string? description;
                    // A null table is tolerated; every set bit then gets an entry without a
                    // description.
                    if (translation is not null && translation.TryGetValue(i, out description))
                    {
                        writer.WriteArrayValue(string.Format(CultureInfo.InvariantCulture, "{0}:{1} ({2})", register, i, description));
                    }
                    else
                    {
                        writer.WriteArrayValue(string.Format(CultureInfo.InvariantCulture, "{0}:{1}", register, i));
                    }
                }
            }
        }
    }
}
