/*
 * Makes requests use BWCert.validate for server certificate checks whenever
 * BWCert.handleUserCerts() returns true; otherwise default validation applies.
 */
using BWSmartClientCore;
using System.Net;

namespace JalnoVio
{
    class CertWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(System.Uri address)
        {
            WebRequest request = base.GetWebRequest(address);

            if (BWCert.handleUserCerts())
            {
                (request as HttpWebRequest).ServerCertificateValidationCallback = BWCert.validate;
            }

            return request;
        }
    }
}
