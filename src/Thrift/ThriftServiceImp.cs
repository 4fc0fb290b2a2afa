/*
 * Bridges the generated Thrift interface to .NET events. Each of the six calls invokes its event
 * synchronously on the server's thread and wraps the string in a completed Task, so the
 * cancellation token has no effect. A handler has to be subscribed before clients call; until then
 * every call answers the empty string.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PELDEREL.Thrift
{
    /// <summary>
    /// Implements the generated service: each call raises its event and answers what the handler
    /// returns ("" when nothing handles it).
    /// </summary>
    public class ThriftServiceImp : ThriftService.IAsync
    {
        public delegate string SendCarMaterialListHandler(List<string> carlist, string order_code);
        public delegate string SendCheckServerStateHandler();
        public delegate string SendCheckBarcodeHandler(string materialno);
        public delegate string SendMaterialListHandler(List<string> materialnolist);
        public delegate string SendOutLocatorBarcodeHandler(string barcode);
        public delegate string GetReceiveCarNoHandler(string carno);

        /// <summary>
        /// With several subscribers, Invoke runs all of them and only the last one's result is
        /// returned; a handler returning null also yields the empty string through ??.
        /// </summary>
        public event SendCarMaterialListHandler sendCarMaterialListEvent;
        public event SendCheckServerStateHandler SendCheckServerStateEvent;
        public event SendCheckBarcodeHandler sendCheckBarcodeEvent;
        public event SendMaterialListHandler sendMaterialListEvent;
        public event SendOutLocatorBarcodeHandler SendOutLocatorBarcodeEvent;
        public event GetReceiveCarNoHandler GetReceiveCarNoEvent;

        public Task<string> sendCarMaterialList(List<string> carlist, string order_code, CancellationToken cancellationToken = default)
        {
            // An exception from a handler leaves this method before any Task exists, so it is
            // thrown to the caller rather than carried in a faulted task.
            return Task.FromResult(sendCarMaterialListEvent?.Invoke(carlist, order_code) ?? "");
        }

        public Task<string> CheckServerState(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(SendCheckServerStateEvent?.Invoke() ?? "");
        }

        public Task<string> sendCheckBarcode(string materialno, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(sendCheckBarcodeEvent?.Invoke(materialno) ?? "");
        }

        public Task<string> sendMaterialList(List<string> materialnolist, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(sendMaterialListEvent?.Invoke(materialnolist) ?? "");
        }

        public Task<string> SendOutLocatorBarcode(string barcode, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(SendOutLocatorBarcodeEvent?.Invoke(barcode) ?? "");
        }

        public Task<string> GetReceiveCarNo(string carno, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GetReceiveCarNoEvent?.Invoke(carno) ?? "");
        }
    }
}
