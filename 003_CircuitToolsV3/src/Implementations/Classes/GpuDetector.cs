/*
 * Chooses an H.264 encoder for ffmpeg from the video adapters Windows reports. InitializeAsync
 * queries WMI for adapters, sorts each by vendor, checks that the matching hardware encoder
 * appears in ffmpeg's encoder list, and then sets Vendor and EncoderOptions. Until InitializeAsync
 * runs, both hold the software libx264 fallback. Detection failures are absorbed and leave that
 * fallback in place.
 */
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Implementations.Classes;

public class GpuDetector
{
    public GpuVendor Vendor { get; private set; } = GpuVendor.None;
    public string EncoderOptions { get; private set; } = GetEncoderOptions(GpuVendor.None);

    public async Task InitializeAsync()
    {
        Vendor = await DetectBestGpuAsync();
        EncoderOptions = GetEncoderOptions(Vendor);
    }

    private static string GetEncoderOptions(GpuVendor vendor) => vendor switch
    {
        GpuVendor.Nvidia => "h264_nvenc -preset p4 -cq 23",
        GpuVendor.Amd => "h264_amf -quality balanced -rc cqp -qp_i 23 -qp_p 23",
        GpuVendor.Intel => "h264_qsv -preset medium -global_quality 23",
        _ => "libx264 -x264-params keyint=15"
    };

    private static async Task<GpuVendor> DetectBestGpuAsync()
    {
        var gpus = GetInstalledGpus();
        GpuVendor bestVendor = GpuVendor.None;

        foreach (var gpu in gpus)
        {
            if (gpu.Status.Equals("OK", StringComparison.OrdinalIgnoreCase) && gpu.Vendor != GpuVendor.None)
            {
                // The guards give the priority Nvidia, then Amd, then Intel, whatever order the
                // adapters come in. With Intel listed before Amd, Intel is taken first and Amd
                // then overwrites it. With Nvidia first, a later Amd or Intel adapter is skipped.
                switch (gpu.Vendor)
                {
                    case GpuVendor.Amd:
                        if (bestVendor != GpuVendor.Nvidia && await IsEncoderAvailableAsync("h264_amf")) bestVendor = GpuVendor.Amd;
                        break;
                    case GpuVendor.Intel:
                        if (bestVendor == GpuVendor.None && await IsEncoderAvailableAsync("h264_qsv")) bestVendor = GpuVendor.Intel;
                        break;
                    case GpuVendor.Nvidia:
                        if (await IsEncoderAvailableAsync("h264_nvenc")) bestVendor = GpuVendor.Nvidia;
                        break;
                }
            }
        }
        return bestVendor;
    }

    /// <summary>
    /// Runs ffmpeg -encoders and searches its output for the name as a plain substring. Any failure
    /// to start or read the process gives false. Each call starts a new process, so ffmpeg may run
    /// once for each adapter.
    /// </summary>
    private static async Task<bool> IsEncoderAvailableAsync(string encoderName)
    {
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = ChannelNameResolver.FfmpegPath,
                Arguments = "-encoders",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using var process = new System.Diagnostics.Process { StartInfo = startInfo };
            process.Start();
            string output = await process.StandardOutput.ReadToEndAsync();
            // Output is read to the end before waiting for exit, so the child cannot stall on a
            // full pipe.
            await process.WaitForExitAsync();

            return output.Contains(encoderName);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps only adapters whose WMI Status is exactly "OK". If the query throws, whatever was
    /// gathered so far is returned, which may be nothing.
    /// </summary>
    private static List<GpuInfo> GetInstalledGpus()
    {
        var results = new List<GpuInfo>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
            foreach (System.Management.ManagementObject queryObj in searcher.Get())
            {
                string name = queryObj["Name"]?.ToString() ?? "Unknown";
                string manufacturer = queryObj["AdapterCompatibility"]?.ToString() ?? "Unknown";
                
                GpuVendor vendor = GpuVendor.None;
                // Name and manufacturer are matched together in lowercase, with nvidia checked
                // first. For example, "Radeon RX 580" with "Advanced Micro Devices, Inc." becomes
                // Amd. An adapter that matches nothing stays None, and detection ignores it.
                string combined = (name + " " + manufacturer).ToLowerInvariant();
                if (combined.Contains("nvidia")) vendor = GpuVendor.Nvidia;
                else if (combined.Contains("amd") || combined.Contains("radeon") || combined.Contains("advanced micro devices")) vendor = GpuVendor.Amd;
                else if (combined.Contains("intel")) vendor = GpuVendor.Intel;

                var info = new GpuInfo
                {
                    Name = name,
                    Manufacturer = manufacturer,
                    Vendor = vendor,
                    DriverVersion = queryObj["DriverVersion"]?.ToString() ?? "Unknown",
                    VideoMemoryBytes = queryObj["AdapterRAM"] != null ? Convert.ToUInt64(queryObj["AdapterRAM"]) : 0,
                    Status = queryObj["Status"]?.ToString() ?? "Unknown"
                };
                if (string.Equals(info.Status, "OK")) results.Add(info);
            }
        }
        catch (Exception) { }
        return results;
    }
}

public class GpuInfo
{
    public string Name { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public GpuVendor Vendor { get; set; }
    public string DriverVersion { get; set; } = string.Empty;
    public ulong VideoMemoryBytes { get; set; }
    /// <summary>
    /// Uses binary units, so 4294967296 bytes gives 4.0.
    /// </summary>
    public double VideoMemoryGB => VideoMemoryBytes / (1024.0 * 1024 * 1024);
    public string Status { get; set; } = string.Empty;
}
