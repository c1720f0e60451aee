/*
 * Defines the trading web service: an ITrade contract whose operations all return a string and,
 * apart from OnMultipleNotify, take a sid, most of them also an account number, together with a
 * fetcher interface and the ErrorCode and OrderKind enums shared as data contracts. Every
 * operation but OnMultipleNotify is an HTTP GET with arguments in the query string and a JSON
 * response.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lanralin.Collections;
using Lanralin.SqlDB;

namespace pelvovel
{
    [ServiceContract]
    public interface ITrade
    {
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string GetAccounts(string sid);

        /// <summary>
        /// The Get operations for balances, orders, trades, calculation data and account info all
        /// share the sid-plus-account arguments.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string GetBalances(string sid, int account);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string GetOrders(string sid, int account);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string GetTrades(string sid, int account);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string GetCalcData(string sid, int account);

        /// <summary>
        /// AddOrder takes a jumbo flag where AddOrder2 takes a free-text instructions string
        /// instead; the other arguments are the same.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string AddOrder(string sid, int account, string op, string subop, bool jumbo, string symbol, decimal amount, decimal rate);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string AddOrder2(string sid, int account, string op, string subop, string symbol, decimal amount, decimal rate, string instructions);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string CancelOrder(string sid, int account, int orderid, string symbol, string memberdata);

        /// <summary>
        /// UpdateOrder names the order by orderId and, like CancelOrder, carries memberData;
        /// UpdateOrder2 drops jumbo and memberData in favour of instructions.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string UpdateOrder(string sid, int account, int orderId, string op, string subop, bool jumbo, string symbol, decimal amount, decimal rate, string memberData);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string UpdateOrder2(string sid, int account, int orderId, string op, string subop, string symbol, decimal amount, decimal rate, string instructions);

        /// <summary>
        /// Subscribe and UnSubscribe both key on sid and account, while OnNotify takes only the
        /// sid.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string Subscribe(string sid, int account);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string OnNotify(string sid);

        /// <summary>
        /// A query string cannot carry the tokens array, so it is posted as the JSON body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string OnMultipleNotify(string[] tokens);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string UnSubscribe(string sid, int account);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string Info(string sid);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string GetAccountInfo(string sid, int account);
    }

    /// <summary>
    /// Fetch takes a token and the dofiaccount it applies to and returns nothing.
    /// </summary>
    public interface IAccountFetcher
    {
        void Fetch(string token, dofiaccount acc);
    }

    /// <summary>
    /// Each code has an explicit number that does not follow declaration order, so the numbers, not
    /// positions, are the values; a new code must pick a number unused by the others.
    /// </summary>
    [DataContract]
    public enum ErrorCode
    {
        [EnumMember]
        ok = 0, // no error

        [EnumMember]
        BadSession = 993,
        [EnumMember]
        BadToken = 482,
        [EnumMember]
        TokenExpired = 490,

        [EnumMember]
        DofiError = 112,

        [EnumMember]
        NoAccount = 998,

        [EnumMember]
        BadAccount = 918,

        [EnumMember]
        UnexpectedResult = 920,
        [EnumMember]
        BadOpSubOp = 120,
        [EnumMember]
        BadSymbolPattern = 127,

        [EnumMember]
        BadOperation = 190,
        [EnumMember]
        UnkownUser = 320,
        [EnumMember]
        DofiDisconnected = 321,

        [EnumMember]
        ActionStatusExpired = 322,

        // generic error
        [EnumMember]
        UnknownError = 1000,
    }

    /// <summary>
    /// No member has an explicit number, so each takes its position: BUY is 0, SELL 1 and DELETE 5;
    /// inserting a member shifts the numbers of those after it.
    /// </summary>
    [DataContract]
    public enum OrderKind
    {
        [EnumMember]
        BUY,
        [EnumMember]
        SELL,
        [EnumMember]
        SELLSHORT,
        [EnumMember]
        COVERSHORT,
        [EnumMember]
        UPDATE,
        [EnumMember]
        DELETE,
    }
}
