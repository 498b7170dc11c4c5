// Stands in for the callback base class of PepperAssembly, the .NET wrapper of the native Pepper
// payment terminal driver. The driver calls Callback for display text, tickets and teller input.
namespace PepperAssembly;

public abstract class CallbackInterface
{
    /// <summary>
    /// Output events return an empty string; input events return the teller's answer as XML.
    /// </summary>
    public abstract string Callback(uint uEventId, uint uOptionId, uint uInstanceId, string strXmlRequest);
}
