/*
 * License states; Unknown, being first, is the enum's default value.
 */
namespace WaBridge {
    enum LicenseState { Unknown, Active, Expiring, Expired, NotLicensed, OtherPc }
}
