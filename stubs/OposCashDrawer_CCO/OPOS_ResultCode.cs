// Stands in for the result codes of the OPOS cash drawer control object's COM interop.
namespace OposCashDrawer_CCO
{
    public enum OPOS_ResultCode
    {
        OPOS_SUCCESS = 0,
        OPOS_E_CLOSED = 101,
        OPOS_E_NOTCLAIMED = 103,
        OPOS_E_DISABLED = 105,
        OPOS_E_ILLEGAL = 106,
        OPOS_E_NOEXIST = 109
    }
}
