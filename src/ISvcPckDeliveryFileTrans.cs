/*
 * Declares a WCF service contract whose operations take strings, chunk bytes and indexes, and
 * return response types or RFC3161TSA entities. UploadFileChunk and ConfirmUpload both take an
 * internalHash, which ties them to a file by key. PrepareToUploadFile takes a hash and a file name
 * instead. Most other operations take their input as a single XML string.
 */
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.Web.Services;

namespace SvcPckDeliveryFileTrans {
    [ServiceContract(Name="ISvcPckDeliveryFileTrans", Namespace="http://tempuri.org/")]
    public interface ISvcPckDeliveryFileTrans {
        
        [System.ServiceModel.OperationContractAttribute()]
        global::SvcPckDeliveryFileTrans.PrepareToUploadFileResponse PrepareToUploadFile(string md5FileHash, string fileName);
        
        [System.ServiceModel.OperationContractAttribute()]
        global::SvcPckDeliveryFileTrans.UploadFileChunkResponse UploadFileChunk(string internalHash, int chunkIndex, byte[] chunkData, int dataSize);
        
        [System.ServiceModel.OperationContractAttribute()]
        global::SvcPckDeliveryFileTrans.ConfirmUploadResponse ConfirmUpload(string internalHash, string fileName);
        
        [System.ServiceModel.OperationContractAttribute()]
        global::SvcPckDeliveryFileTrans.SubmitProcedureResponse SubmitProcedure(string entityXML);
        
        [System.ServiceModel.OperationContractAttribute()]
        global::SvcPckDeliveryFileTrans.SubmitProcedureResponse SubmitProcedureEnvelope(string entityXML, string contractNoticeUID);
        
        [System.ServiceModel.OperationContractAttribute()]
        global::SvcPckDeliveryFileTrans.SubmitProcedureResponse SubmitProcedureWithoutValidation(string entityXML);
        
        [System.ServiceModel.OperationContractAttribute()]
        global::SvcPckDeliveryFileTrans.SubmitProcedureResponse SubmitFenlalioPackage(string entityXML);
        
        [System.ServiceModel.OperationContractAttribute()]
        global::SvcPckDeliveryFileTrans.FinishBundleResponse FinishBundle(string bundle);
        
        [System.ServiceModel.OperationContractAttribute()]
        void SubmitDocument(string documentXML);
        
        [System.ServiceModel.OperationContractAttribute()]
        Fenlalio.Receiver.Entities.Tsaproxy.RFC3161TSA GenerateTimestampFromData(string data);
        
        [System.ServiceModel.OperationContractAttribute()]
        Fenlalio.Receiver.Entities.Tsaproxy.RFC3161TSA GenerateTimestampFromHash(string data);
    }
}
