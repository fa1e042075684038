/*
 * Uploads one image to the back office as a hand-built SOAP 1.1 UploadImage request and turns the
 * reply into true or false. The envelope escapes the three text fields and base64-encodes
 * CustSignature. It goes out through one shared HttpClient, and the caller is blocked until the
 * reply body has been read.
 */
using System;
using System.Net.Http;
using System.Security;
using System.Text;

namespace BelbeNia
{
    public interface ISoapService
    {
        bool UploadImage(ImageItem item);
    }

    /// <summary>
    /// Posts the image to the back office's file service (DataBaseInit.SoapUrl) as a SOAP 1.1
    /// UploadImage call and waits for its result.
    /// </summary>
    public class SoapService : ISoapService
    {
        static readonly HttpClient Client = new HttpClient();

        public bool UploadImage(ImageItem item)
        {
            string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<UploadImage xmlns=\"http://tempuri.org/\"><FileName>" + SecurityElement.Escape(item.FileName) + "</FileName><FileType>" + SecurityElement.Escape(item.FileType)
                + "</FileType><DBKey>" + SecurityElement.Escape(item.dbkeyguid) + "</DBKey><ImageData>" + Convert.ToBase64String(item.CustSignature)
                + "</ImageData></UploadImage></soap:Body></soap:Envelope>";
            var request = new HttpRequestMessage(HttpMethod.Post, DataBaseInit.SoapUrl) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };
            request.Headers.Add("SOAPAction", "\"http://tempuri.org/UploadImage\"");
            // Because this blocks on Result, a failed send comes out of UploadImage as an
            // AggregateException, not as false.
            var response = Client.SendAsync(request).Result;
            // Success needs both a 2xx status and the literal true result element in the body, so
            // a 500 fault or a false result both give false.
            return response.IsSuccessStatusCode && response.Content.ReadAsStringAsync().Result.Contains("<UploadImageResult>true</UploadImageResult>");
        }
    }
}
