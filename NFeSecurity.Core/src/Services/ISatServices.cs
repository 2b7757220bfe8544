/*
 * Declares a separate WCF contract, with its own namespace, that has a Ping and a StoreDoc
 * returning a bool.
 */
using System.ServiceModel;

namespace NFeSecurity.Core.Services
{
    [ServiceContractAttribute(Namespace = "http://fiscal.example/sat", Name = "SatService")]
    public interface ISatServices
    {
        [OperationContract]
        void Ping();

        [OperationContract]
        bool StoreDoc(string msgBase64);
    }
}
