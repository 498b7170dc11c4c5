// Stands in for the Net.Sf.Pkcs11 wrapper's PKCS#11 constants that the eID reader names.
namespace Net.Sf.Pkcs11.Wrapper
{
    public enum CKA : uint
    {
        CLASS = 0x00000000,
        LABEL = 0x00000003,
        VALUE = 0x00000011
    }

    public enum CKO : uint
    {
        DATA = 0x00000000
    }
}
