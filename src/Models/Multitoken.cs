/*
 * Declares plain data classes that carry request parameters, call responses, signing results and
 * certificate details. None of them holds logic: each is a set of public auto-properties, so unset
 * strings and arrays stay null and unset numbers, flags and dates keep their type's default.
 * Several shapes pair a single value with an array form, such as a signed message beside an array
 * of signed messages.
 */
using Syrerel.Libraries;
using System;

namespace Styx.Token.UserManager.Models
{
    public class Request
    {
        public string login { get; set; }
        public string channel { get; set; }
        public string module_code { get; set; }
        public string sms_gateway { get; set; }
        public string post_address { get; set; }
        public string function { get; set; }
        public string token_type { get; set; }
        public string token_sn { get; set; }
        public string cert_thumb { get; set; }
        public string cert_sn { get; set; }
        public bool detached { get; set; }
        public bool cms { get; set; }
        public bool silent { get; set; }
        public string phone { get; set; }
        public string inn { get; set; }
        public string pinfl { get; set; }
        public string pin { get; set; }
        public string obj { get; set; }
        /// <summary>
        /// Array form of obj, in the same way that signedMsgArray pairs with signedMsg in
        /// HTTPResponse.
        /// </summary>
        public string[] objArray { get; set; }
        public int codepage { get; set; }
        public string container { get; set; }
        public string password { get; set; }
        public Subject subject { get; set; }
        public int status { get; set; }
        public int type { get; set; }
        public int cng { get; set; }
        public bool only_formated_response { get; set; }
    }

    /// <summary>
    /// All three members are strings, so status here is text, unlike the integer status in Request
    /// and SAPResponse.
    /// </summary>
    public class Response
    {
        public string status { get; set; }
        public string result { get; set; }
        public string comment { get; set; }
    }

    public class HTTPRequest
    {
        public string function { get; set; }
        public string msg { get; set; }
    }

    public class HTTPResponse
    {
        public int result { get; set; }
        public string status { get; set; }
        public int errorCode { get; set; }
        public string comments { get; set; }
        public string version { get; set; }
        public string signedMsg { get; set; }
        public string[] signedMsgArray { get; set; }
        public string tokenStatus { get; set; }
        public string[] macaddresses { get; set; }
        public CertInfo[] certInfos { get; set; }
        /// <summary>
        /// Nothing in this class fixes what var1, var2 and var3 hold; their content depends on
        /// whichever code fills the response.
        /// </summary>
        public string var1 { get; set; }
        public string var2 { get; set; }
        public string[] var3 { get; set; }
    }

    public class SAPResponse
    {
        public int Status { get; set; }
        public string Message { get; set; }
        public string SignMSG { get; set; }
        public string[] SignMSGArray { get; set; }
    }

    public class CertInfo
    {
        public string tokenSN { get; set; }
        public string issuer { get; set; }
        /// <summary>
        /// Both dates default to DateTime.MinValue when left unset, so an unfilled CertInfo shows a
        /// validity window in year 1.
        /// </summary>
        public DateTime notafter { get; set; }
        public DateTime notbefore { get; set; }
        public string serialnumber { get; set; }
        public string thumbprint { get; set; }
        public string subject { get; set; }
        public string pubCert { get; set; }
    }
}
