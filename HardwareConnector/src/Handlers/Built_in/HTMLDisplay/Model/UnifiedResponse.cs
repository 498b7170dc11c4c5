/*
 * Version-neutral result of display operations, which ToVResponse converts into the reply shape
 * for the request version.
 */
using Newtonsoft.Json;

namespace HardwareConnector.Handlers.Built_in.HTMLDisplay.Model
{
    public class UnifiedResponse
    {
        public bool Successful { get; set; }
        public string ErrorMessage { get; set; }
        public string JsResponse { get; set; }
        public int Version { get; set; }

        /// <summary>
        /// Only 0 selects ToV0; any other value, such as 2, gives ToV1. Version defaults to 0, so a
        /// response built without setting it becomes version 0.
        /// </summary>
        public object ToVResponse()
        {
            if (Version == 0) return ToV0();
            return ToV1();
        }

        public HardwareConnector.HTMLDisplay.Model.ResponseV0 ToV0()
        {
            // Version 0 expects JsResponse to hold a JSON ResponseV0; without one the reply is
            // built from Successful and ErrorMessage.
            HardwareConnector.HTMLDisplay.Model.ResponseV0 ret = JsResponse == null ? null : JsonConvert.DeserializeObject<HardwareConnector.HTMLDisplay.Model.ResponseV0>(JsResponse);
            // JSON that is not valid makes DeserializeObject throw instead of falling back.
            return ret ?? new HardwareConnector.HTMLDisplay.Model.ResponseV0() { IsSuccessfull = Successful, Error = ErrorMessage };
        }

        public ResponseV1 ToV1()
        {
            return new ResponseV1
            {
                IsSuccessfull = Successful,
                Error = ErrorMessage,
                JsResult = JsResponse
            };
        }


    } 
}
