/*
 * Holds the reply to a procedure submission: a receipt XML string, an archive identifier and error
 * messages, none of them required on the wire.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SvcPckDeliveryFileTrans
{
    [DataContract(Name="SubmitProcedureResp",Namespace="http://tempuri.org/PrepUpResp")]
    public class SubmitProcedureResponse
    {

        [DataMember(Name="ReceiptXML",IsRequired=false)]
        public String ReceiptXML { get; set; }

        [DataMember(Name="ArchiveIdentifier",IsRequired=false)]
        public String ArchiveIdentifier { get; set; }

        /// <summary>
        /// An absent Errors member deserializes as null, not as an empty list.
        /// </summary>
        [DataMember(Name="Errors",IsRequired=false)]
        public List<String> Errors { get; set; }

    }

}
