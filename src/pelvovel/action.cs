/*
 * Declares the single web operation for adding an action, with every input passed as a string,
 * plus a delegate of the same shape.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lanralin.Collections;

namespace pelvovel
{
    /// <summary>
    /// Its parameter list matches IAction.Add one for one, so a method with Add's signature can be
    /// held and passed as an AddAction.
    /// </summary>
    public delegate string AddAction(
        string sid, string Fis, string Command, string Entity, string Operation,
        string XFis, string Account, string XAccount, string Asset, string Asset2,
        string CreditAt, string settleAt, string Amount, string Rate, string Value,
        string Fee, string Tax, string Rate2, string Amount2, string Value2,
        string Instructions, string EntryId, string EntryXId, string AddedEntryXId,
        string XInfo, string Data, string XData, string XProtocol, string Priority,
        string Origin, string Token, string Comments);

    [ServiceContract]
    public interface IAction
    {
        /// <summary>
        /// WebGet binds each argument from the request's query string by parameter name and returns
        /// the string result as JSON.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string Add(
        string sid, string Fis, string Command, string Entity, string Operation, string XFis,
        string Account, string XAccount, string Asset, string Asset2, string CreditAt,
        string settleAt, string Amount, string Rate, string Value, string Fee,
        string Tax, string Rate2, string Amount2, string Value2, string Instructions,
        string EntryId, string EntryXId, string AddedEntryXId, string XInfo, string Data,
        string XData, string XProtocol, string Priority, string Origin, string Token, string Comments
            );
    }
}
