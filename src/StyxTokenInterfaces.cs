/*
 * Plain data holders with only public members and no behaviour: a request payload, a response
 * carrying a nested message and a list of certificate serials, and a bank list of name and address
 * entries.
 */
using System.Collections.Generic;

namespace Styx.Token.UserManager
{
    public class httpData
    {
        public string csr;
        public string cn;
        public string uzinn;
        public string cert_sn;
        public string mac_addr;
    }
    public class httpResponse
    {
        public string status;
        public Message message;
        public string mode;
        public string certificate_base64;
        public string serialnumber;
        /// <summary>
        /// No initializer, so this is null until a caller assigns a list.
        /// </summary>
        public List<UserCertSnList> user_cert_sn_list;
        public int request_id;
    }
    public class Message
    {
        public string text;
    }
    public class UserCertSnList
    {
        public string cert_sn { get; set; }
    }
    /// <summary>
    /// ListOfBanks.dat, as BankList reads it.
    /// </summary>
    public class Banks
    {
        public List<Bank> banks;
    }
    public class Bank
    {
        public string name;
        public string address;
    }
}
