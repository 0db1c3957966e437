using System;
using System.ServiceModel;

namespace KBpAsinsBD.ServiceReference
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace="http://kactus", ConfigurationName="ServiceReference.IKBpAsinsWCF", SessionMode=SessionMode.Required)]
    public interface IKBpAsinsWCF
    {
        [OperationContract(Action="http://kactus/IKBpAsinsWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKBpAsinsWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/AS_GetRecords", ReplyAction="http://kactus/IKBpAsinsWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/AS_DataRequest", ReplyAction="http://kactus/IKBpAsinsWCF/AS_DataRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKBpAsinsWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/AS_GetParams", ReplyAction="http://kactus/IKBpAsinsWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/AS_RowRequest", ReplyAction="http://kactus/IKBpAsinsWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/AS_Execute", ReplyAction="http://kactus/IKBpAsinsWCF/AS_ExecuteResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/ProgramLogin", ReplyAction="http://kactus/IKBpAsinsWCF/ProgramLoginResponse")]
        [ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/Generic", ReplyAction="http://kactus/IKBpAsinsWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKBpAsinsWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/ActualizarSalidas", ReplyAction="http://kactus/IKBpAsinsWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKBpAsinsWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/GenerarRMT", ReplyAction="http://kactus/IKBpAsinsWCF/GenerarRMTResponse")]
        [ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/AsignaEmpresa", ReplyAction="http://kactus/IKBpAsinsWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        [OperationContract(Action="http://kactus/IKBpAsinsWCF/EjecutarSQL", ReplyAction="http://kactus/IKBpAsinsWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
