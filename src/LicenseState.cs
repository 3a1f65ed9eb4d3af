using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;

namespace WaBridge {
    enum LicenseState { Unknown, Active, Expiring, Expired, NotLicensed, OtherPc }
}
