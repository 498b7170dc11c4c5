// Stands in for the OPOS cash drawer control object (COM interop class). Known drawer names come
// from the OPOS_CASH_DRAWERS environment variable (names separated by ';' or ','); each step
// fails when the step it needs has not run.
using System;
using System.Linq;

namespace OposCashDrawer_CCO
{
    public class OPOSCashDrawerClass
    {
        private string _deviceName;
        private bool _claimed;
        private bool _enabled;

        public int Open(string deviceName)
        {
            if (_deviceName != null)
                return (int)OPOS_ResultCode.OPOS_E_ILLEGAL;
            var known = (Environment.GetEnvironmentVariable("OPOS_CASH_DRAWERS") ?? "")
                .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (string.IsNullOrWhiteSpace(deviceName) || !known.Contains(deviceName))
                return (int)OPOS_ResultCode.OPOS_E_NOEXIST;
            _deviceName = deviceName;
            return (int)OPOS_ResultCode.OPOS_SUCCESS;
        }

        public int ClaimDevice(int timeout)
        {
            if (_deviceName == null)
                return (int)OPOS_ResultCode.OPOS_E_CLOSED;
            if (timeout < -1)
                return (int)OPOS_ResultCode.OPOS_E_ILLEGAL;
            _claimed = true;
            return (int)OPOS_ResultCode.OPOS_SUCCESS;
        }

        /// <summary>
        /// Can only become true on a claimed device; otherwise it stays false.
        /// </summary>
        public bool DeviceEnabled
        {
            get => _enabled;
            set => _enabled = value && _claimed;
        }

        public int OpenDrawer()
        {
            if (_deviceName == null)
                return (int)OPOS_ResultCode.OPOS_E_CLOSED;
            if (!_claimed)
                return (int)OPOS_ResultCode.OPOS_E_NOTCLAIMED;
            if (!_enabled)
                return (int)OPOS_ResultCode.OPOS_E_DISABLED;
            Console.WriteLine($"Cash drawer '{_deviceName}' opened");
            return (int)OPOS_ResultCode.OPOS_SUCCESS;
        }

        public int ReleaseDevice()
        {
            if (_deviceName == null)
                return (int)OPOS_ResultCode.OPOS_E_CLOSED;
            if (!_claimed)
                return (int)OPOS_ResultCode.OPOS_E_NOTCLAIMED;
            _claimed = false;
            _enabled = false;
            return (int)OPOS_ResultCode.OPOS_SUCCESS;
        }

        public int Close()
        {
            if (_deviceName == null)
                return (int)OPOS_ResultCode.OPOS_E_CLOSED;
            _deviceName = null;
            _claimed = false;
            _enabled = false;
            return (int)OPOS_ResultCode.OPOS_SUCCESS;
        }
    }
}
