/*
 * Describes one token in a slot: its identity, PIN length bounds, driver library, and status flags
 * for the user and security-officer PINs. Numeric fields use ulong, the width PKCS#11 uses for
 * slot ids and counts. The flags are plain values, and nothing here keeps them consistent with
 * each other.
 */
namespace MiriVo.Pki
{
    public class TkInfo
    {
        public ulong SlotId { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public ulong MinPinLen { get; set; }
        public ulong MaxPinLen { get; set; }
        public string SerialNumber { get; set; }
        public string Model { get; set; }
        public string ManufacturerId { get; set; }
        public string? Label { get; set; }
        public string? DllName { get; set; }

        //Token Status
        public bool TokenInitialized { get; set; }
        public bool LoginRequired { get; set; }
        public bool ProtectedAuthenticationPath { get; set; }
        public bool UserPinInitialized { get; set; }
        public bool UserPinLocked { get; set; }
        public bool UserPinCountLow { get; set; }
        public bool UserPinFinalTry { get; set; }
        public bool UserPinToBeChanged { get; set; }
        public bool SoPinLocked { get; set; }
        public bool SoPinCountLow { get; set; }
        public bool SoPinFinalTry { get; set; }
        public bool SoPinToBeChanged { get; set; }
    }
}
