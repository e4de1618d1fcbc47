using System.Runtime.InteropServices;

namespace PelleRix.Win.Core.Licensing;

/// <summary>
/// The hardware id behind <see cref="LicensePolicy.MachineIdFor"/>: the SMBIOS system UUID
/// when the firmware reports a usable one, otherwise a random id kept in the secret store.
/// </summary>
public static class MachineId
{
    private const string FallbackName = "machine-fallback";

    /// <summary>The 'RSMB' firmware table provider.</summary>
    private const uint RawSmbiosProvider = 0x52534D42;

    /// <summary>Anything larger is treated as a bogus size report.</summary>
    private const uint MaxTableSize = 1024 * 1024;

    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    /// <summary>The SMBIOS system UUID as lowercase hex, or null when it cannot be read.</summary>
    public static string? SmbiosUuid()
    {
        try
        {
            // Called once with no buffer to learn the size needed.
            var size = GetSystemFirmwareTable(RawSmbiosProvider, 0, null, 0);
            if (size == 0 || size > MaxTableSize) return null;

            var buffer = new byte[size];
            // A second read of a different size is treated as unreadable.
            if (GetSystemFirmwareTable(RawSmbiosProvider, 0, buffer, size) != size) return null;

            return ParseSmbiosUuid(buffer);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the raw SMBIOS data for the System Information structure (type 1) and returns its
    /// UUID, or null when it is missing, malformed, or one of the all-zero / all-ones values
    /// firmware uses for "not set".
    /// </summary>
    public static string? ParseSmbiosUuid(byte[] raw)
    {
        if (raw.Length < 8) return null;

        // The raw data opens with an 8-byte header whose length field at offset 4 counts the
        // structure bytes that follow.
        var tableLength = BitConverter.ToUInt32(raw, 4);
        var offset = 8;
        // Clamped to the buffer, so an overstated length cannot walk past it.
        var end = (int)Math.Min(raw.Length, 8u + tableLength);

        while (offset + 4 <= end)
        {
            var type = raw[offset];
            var formattedLength = raw[offset + 1];
            // A structure shorter than its own 4-byte header is malformed, and parsing gives up.
            if (formattedLength < 4) return null;

            // The UUID sits in bytes 8 to 23 of the type 1 structure, so its formatted area must
            // span at least 25 bytes.
            if (type == 1 && formattedLength >= 25 && offset + 24 <= end)
            {
                var uuid = new byte[16];
                Array.Copy(raw, offset + 8, uuid, 0, 16);
                var allZero = uuid.All(b => b == 0);
                var allOnes = uuid.All(b => b == 0xFF);
                if (allZero || allOnes) return null;
                // The bytes are hexed in table order, not reordered into GUID text form; any
                // change here changes every machine id.
                return Convert.ToHexString(uuid).ToLowerInvariant();
            }

            // End-of-table marker.
            if (type == 127) break;

            // Skip the formatted area, then the string set, which ends with a double NUL.
            var next = offset + formattedLength;
            while (next + 1 < end && (raw[next] != 0 || raw[next + 1] != 0)) next++;
            // Steps over the double NUL. A string set that runs off the end leaves offset past
            // end, which ends the walk.
            offset = next + 2;
        }

        return null;
    }

    /// <summary>The hashed machine id for this machine.</summary>
    public static string Current(ISecretStore store, Action<string> log)
    {
        var hardwareId = SmbiosUuid();
        if (hardwareId == null)
        {
            var stored = store.Read(FallbackName);
            if (stored.Status == default && !string.IsNullOrEmpty(stored.Value))
            {
                hardwareId = stored.Value;
            }
            else
            {
                hardwareId = Guid.NewGuid().ToString("N");
                // A failed write is only logged; this launch still uses the new id.
                if (!store.Write(FallbackName, hardwareId))
                    log("machine id: the fallback id could not be stored; the trial may restart on the next launch");
                log("machine id: no SMBIOS UUID; using a stored random id");
            }
        }
        return LicensePolicy.MachineIdFor(hardwareId);
    }
}
