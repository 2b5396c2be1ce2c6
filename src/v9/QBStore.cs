/*
 * Fetches the current store's code and number from the point-of-sale service as soon as a
 * StoreMapper is built. It builds a QBPOSXML CompanyQueryRq, sends it through the injected request
 * processor, and reads StoreCode and StoreNumber from the CompanyRet element. QBStore is a
 * separate plain holder for a store's number, code and name.
 */
using Intuit.QBPOS.AddonContracts;
using System.Xml.Linq;

namespace QBPOSHooks.v9
{
	public class QBStore
	{
		public int Number {get;set;}
		public string Code {get;set;}
		public string Name {get;set;}
	}

	public class StoreMapper
	{
		private IRequestProcessor Service { get; set; }
		public StoreMapper( IRequestProcessor service )
		{
			Service = service;
			// The query runs here, so a usable service must be passed to the constructor.
			GetStoreInfo();
		}

		public int QBStoreNumber { get; private set; }
		public string QBStoreCode { get; private set; }

		private void GetStoreInfo()
		{
			XElement qbRequest = new XElement( "QBPOSXML" );
			XElement requestBlock = new XElement( "QBPOSXMLMsgsRq" );
			qbRequest.Add( requestBlock );
			requestBlock.Add( new XAttribute( "onError", "stopOnError" ) );

			XElement request = new XElement( "CompanyQueryRq" );
			requestBlock.Add( request );
			request.Add( new XAttribute( "requestID", "1" ) );
			request.Add( new XAttribute( "iterator", "Start" ) );
			// Process Response
			string responseData = Service.ProcessRequest( "<?xml version=\"1.0\" ?><?qbposxml version=\"3.0\"?>" + qbRequest.ToString() );
			XElement responseXml = XElement.Parse( responseData, LoadOptions.PreserveWhitespace );

			XElement response = responseXml.Element( "QBPOSXMLMsgsRs" ).Element( "CompanyQueryRs" );
			// On a nonzero status the properties keep their defaults, 0 and null.
			if( response.Attribute( "statusCode" ).Value != "0" )
				return;
			XElement store = response.Element( "CompanyRet" );
			QBStoreCode = store.GetQBString( "StoreCode" );
			QBStoreNumber = store.GetQBInt32( "StoreNumber" );
		}
	}
}
