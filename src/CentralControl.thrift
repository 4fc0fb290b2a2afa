namespace netstd PELDEREL.Thrift

/* Calls between the central control and the station PCs. */
service ThriftService
{
  string sendCarMaterialList(1: list<string> carlist, 2: string order_code)
  string CheckServerState()
  string sendCheckBarcode(1: string materialno)
  string sendMaterialList(1: list<string> materialnolist)
  string SendOutLocatorBarcode(1: string barcode)
  string GetReceiveCarNo(1: string carno)
}
