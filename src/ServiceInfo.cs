/*
 * Plain data holder for a status snapshot, with public fields and no logic. Reached and Error say
 * whether the service answered, and the other fields keep the values it reported as text.
 */
namespace WaBridge
{
    // ---------- the service's own status ----------
    internal class ServiceInfo
    {
        public bool   Reached;
        public string Error;            // why not, when !Reached

        public string MachineId;
        public string Hostname;
        public string Licensed;
        public string Message;
        public string IssuedTo;
        public string Expires;

        public string Hub;
        public string HubDetail;
        public bool   StateReached;
        public string Connected, QrPending, Me;
    }
}
