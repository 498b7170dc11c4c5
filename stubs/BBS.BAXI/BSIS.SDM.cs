// Stand-in for the BSIS.SDM namespace shipped with the BAXI control. The program only imports the
// namespace and calls nothing in it; this type exists so the namespace does.
namespace BSIS.SDM
{
    public static class SdmNamespace
    {
    }
}
