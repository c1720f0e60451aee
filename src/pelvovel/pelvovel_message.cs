/*
 * Response messages exchanged as JSON. torenresponse carries an error code and a message, and each
 * subclass adds the payload of one reply kind: a login session, an account list, table rows,
 * monitor notifications, calc values or trade limits. Each type has a static Parse that
 * deserializes into that exact type through json.ToObject, and any response converts implicitly to
 * a JSON string through json.stringify. DataContract attributes with an empty namespace also mark
 * the fields for DataContractSerializer.
 */
using Lanralin.SqlDB;
using syvizo;
using fastJSON;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanralin;

namespace pelvovel
{
    [DataContract(Namespace = "")]
    public class torenresponse
    {
        [DataMember]
        public ErrorCode errorcode;
        [DataMember]
        public string msg="";

        /// <summary>
        /// Derived from errorcode, so XmlIgnore keeps it out of XML output; it is true only for
        /// ErrorCode.ok.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool Ok { get { return errorcode==ErrorCode.ok; } }
        public static torenresponse Parse(string s)
        {
            return json.ToObject<torenresponse>(s);
        }
        /// <summary>
        /// Lets a response be returned or assigned where a string is expected; json's settings
        /// write null fields too, so unset members still appear in the output.
        /// </summary>
        public static implicit operator string(torenresponse response)
        {
            return json.stringify(response);
        }
    }


    [DataContract(Namespace = "")]
    public class actionresponse : torenresponse
    {
        [DataMember]
        public long ActionId;

        [DataMember]
        public long CurrentId;

        /// <summary>
        /// Nullable, so the reply can leave it unset rather than sending 0.
        /// </summary>
        [DataMember]
        public long? EndPointActionId;

        [DataMember]
        public string StatusInfo;

        [DataMember]
        public string Status;

        [DataMember]
        public long EntryId;

        [DataMember]
        public string EntryStatus;

        [DataMember]
        public string Log;

        [DataMember]
        public bool Finished;

        /// <summary>
        /// Declared with new because static methods are not virtual; which Parse runs depends on
        /// the type named at the call site.
        /// </summary>
        public new static actionresponse Parse(string s)
        {
            return json.ToObject<actionresponse>(s);
        }
    }
    
    [DataContract(Namespace = "")]
    public class loginresponse : torenresponse
    {
        [DataMember]
        public string session;
        public new static loginresponse Parse(string s)
        {
            return json.ToObject<loginresponse>(s);
        }
    }

    [DataContract(Namespace = "")]
    public class accountsresponse : torenresponse
    {
        [DataMember]
        public int count;
        [DataMember]
        public AccountInfo[] accounts;
        public new static accountsresponse Parse(string s)
        {
            return json.ToObject<accountsresponse>(s);
        }
    }

    [DataContract(Namespace = "")]
    public class tableresponse : torenresponse {
        /// <summary>
        /// Each row is a name-to-value map, as built by torendb.RecordToDictionary and read back by
        /// torendb.TableResponseMerge.
        /// </summary>
        [DataMember]
        public List<Dictionary<string, object>> records;
        public new static tableresponse Parse(string s)
        {
            return json.ToObject<tableresponse>(s);
        }
    }
       
    [DataContract(Namespace = "")]
    public class monitorresponse : torenresponse
    {
        [DataMember]
        public string userId = "";
        /// <summary>
        /// Starts as an empty list, so a new response can be filled without a null check.
        /// </summary>
        [DataMember]
        public List<RecordMonitor> notifications=new List<RecordMonitor>();
        
        public  new static monitorresponse Parse(string s)
        {
            return json.ToObject<monitorresponse>(s);
        }
    }

    [DataContract(Namespace = "")]
    public class multiplemonitorresponse : torenresponse
    {
        /// <summary>
        /// Groups several monitorresponse batches into one reply.
        /// </summary>
        [DataMember]
        public List<monitorresponse> notifications = new List<monitorresponse>();                
        
        public new static multiplemonitorresponse Parse(string s)
        {
            return json.ToObject<multiplemonitorresponse>(s);
        }
    }
    [DataContract(Namespace = "")]
    public class calcresponse : torenresponse
    {
        [DataMember]
        public Dictionary<string, double> calcData = new Dictionary<string, double>();
               
        public new static calcresponse Parse(string s)
        {
            return json.ToObject<calcresponse>(s);
        }
    }

    [DataContract(Namespace = "")]
    public class accountinforesponse:torenresponse
    {
        [DataMember]
        public AccountInfo Account;


        public new static accountinforesponse Parse(string s)
        {
            return json.ToObject<accountinforesponse>(s);
        }
    }

    [DataContract(Namespace = "")]
    public class allowedtradevals:torenresponse
    {
        /// <summary>
        /// Nullable trade limits; torendb.GetMaxTradeValues yields matching values from a user's
        /// row.
        /// </summary>
        [DataMember]
        public decimal? maxval;

        [DataMember]
        public decimal? minpct;

        [DataMember]
        public decimal? maxpct;

        [DataMember]
        public decimal? derivorderamount;

        [DataMember]
        public decimal? derivorderamountx;


        public new static allowedtradevals Parse(string s)
        {
            return json.ToObject<allowedtradevals>(s);
        }
    }
    
}
