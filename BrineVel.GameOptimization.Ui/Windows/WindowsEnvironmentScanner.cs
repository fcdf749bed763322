/*
 * Collects a hardware snapshot made of the processor name, the distinct adapter names and the
 * installed memory in bytes. It also reads the display adapters from the registry for the graphics
 * view. Both reads run on the thread pool.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BrineVel.GameOptimization.Windows;

public sealed record EnvironmentSnapshot(string CpuName, IReadOnlyList<string> GpuNames, long TotalMemoryBytes);

public sealed class WindowsEnvironmentScanner
{
    public Task<EnvironmentSnapshot> ScanAsync() => Task.Run(() =>
    {
        using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        // Only processor 0 is read; a missing key or value becomes 未知处理器.
        var cpuName = (cpu?.GetValue("ProcessorNameString") as string)?.Trim() ?? "未知处理器";
        var gpuNames = WindowsGpuModelService.Read().Select(gpu => gpu.Name).Distinct().ToArray();
        // The installed memory is given in KiB.
        var memory = GetPhysicallyInstalledSystemMemory(out var kilobytes) ? (long)kilobytes * 1024 : 0;
        // A failed memory call leaves the total at 0. For example, 16777216 KiB becomes
        // 17179869184 bytes.
        return new EnvironmentSnapshot(cpuName, gpuNames, memory);
    });

    [DllImport("kernel32.dll")]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalMemoryInKilobytes);
}

/// <summary>
/// Reads the display adapters from the display class key of the registry.
/// </summary>
public sealed class WindowsGpuModelService : IGpuModelService
{
    private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public Task<IReadOnlyList<GpuModel>> ReadAsync(CancellationToken cancellationToken = default) => Task.Run(Read, cancellationToken);

    internal static IReadOnlyList<GpuModel> Read()
    {
        using var display = Registry.LocalMachine.OpenSubKey(DisplayClass);
        var models = new List<GpuModel>();
        // Adapters are the numbered subkeys (0000, 0001, ...); "Properties" is not one and is not
        // readable without administrator rights.
        foreach (var name in display?.GetSubKeyNames().Where(name => name.All(char.IsAsciiDigit)) ?? [])
        {
            using var adapter = display!.OpenSubKey(name);
            // Adapters without a string DriverDesc are skipped. A missing DriverVersion becomes an
            // empty string, and GpuModelView then shows the name alone.
            if (adapter?.GetValue("DriverDesc") is string description)
            {
                models.Add(new GpuModel(description, adapter.GetValue("DriverVersion") as string ?? string.Empty));
            }
        }
        // A missing display class key gives an empty list.
        return models;
    }
}
