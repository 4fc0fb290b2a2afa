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
        public delegate string deletesendCarMaterialList(List<string> carlist, string order_code);
        public delegate string deleteSendCheckServerState();
        public delegate string deletesendCheckBarcode(string materialno);
        public delegate string deletesendMaterialList(List<string> materialnolist);
        public delegate string deleteSendOutLocatorBarcode(string barcode);
        public delegate string deleteGetReceiveCarNo(string carno);

        public event deletesendCarMaterialList sendCarMaterialListEvent;
        public event deleteSendCheckServerState SendCheckServerStateEvent;
        public event deletesendCheckBarcode sendCheckBarcodeEvent;
        public event deletesendMaterialList sendMaterialListEvent;
        public event deleteSendOutLocatorBarcode SendOutLocatorBarcodeEvent;
        public event deleteGetReceiveCarNo GetReceiveCarNoEvent;

        public Task<string> sendCarMaterialList(List<string> carlist, string order_code, CancellationToken cancellationToken = default)
        {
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
