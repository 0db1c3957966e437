// Stand-in for the application server behind IKBpAsinsWCF, which can't be had here: a WCF
// service on net.tcp://localhost:<port>/IKBpAsinsWCF (run with mono) that answers each call from
// what it receives, keeps providers in memory and prints every call it gets.
// Usage: mono AppServer.exe <port> [seconds each reply to AS_ApplyUpdates and EjecutarSQL waits]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Xml;
using KBpAsinsBD.ServiceReference;

[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
class AppServer : IKBpAsinsWCF
{
    class Provider { public List<object> Rows = new List<object>(); public object Params; }

    static readonly Dictionary<string, Provider> Providers = new Dictionary<string, Provider>();
    static TimeSpan WriteReplyDelay;
    string user;

    static string Show(object value) =>
        value is object[] items ? "[" + string.Join(", ", items.Select(Show)) + "]"
        : value is string text ? "\"" + text + "\"" : value == null ? "null" : Convert.ToString(value);

    static void Print(string operation, params object[] args) =>
        Console.WriteLine(string.Join(" ", new[] { operation }.Concat(args.Select(Show))));

    // Prints the call, refuses it outside a logged-in session and hands back the named provider.
    Provider Call(string operation, string providerName, params object[] args)
    {
        Print(operation, providerName == null ? args : new object[] { providerName }.Concat(args).ToArray());
        if (user == null)
            throw new FaultException(operation + ": the session has not logged in");
        lock (Providers)
        {
            if (providerName == null)
                return null;
            if (!Providers.TryGetValue(providerName, out var provider))
                Providers[providerName] = provider = new Provider();
            return provider;
        }
    }

    public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
    {
        var provider = Call("AS_ApplyUpdates", ProviderName, Delta);
        lock (Providers)
            provider.Rows.AddRange((object[])Delta ?? new object[0]);
        Thread.Sleep(WriteReplyDelay);
        ErrorCount = 0;
        return null;
    }

    public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
    {
        var provider = Call("AS_GetRecords", ProviderName, Count, CommandText, Params);
        lock (Providers)
        {
            provider.Params = Params;
            var rows = provider.Rows.Take(Count > 0 ? Count : int.MaxValue).ToArray();
            RecsOut = rows.Length;
            return rows;
        }
    }

    public object AS_DataRequest(string ProviderName, object[] Data)
    {
        Call("AS_DataRequest", ProviderName, (object)Data);
        return Data;
    }

    public object AS_GetProviderNames()
    {
        Call("AS_GetProviderNames", null);
        lock (Providers)
            return string.Join(",", Providers.Keys);
    }

    public object AS_GetParams(string ProviderName, ref object OwnerData)
    {
        var provider = Call("AS_GetParams", ProviderName);
        lock (Providers)
            return provider.Params;
    }

    public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
    {
        Call("AS_RowRequest", ProviderName, Row, RequestType);
        return Row;
    }

    public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
    {
        var provider = Call("AS_Execute", ProviderName, CommandText, Params);
        lock (Providers)
            provider.Params = Params;
    }

    public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
    {
        Print("ProgramLogin", (object)pDataIN);
        var login = (pDataIN ?? new object[0]).Concat(new object[] { null, null }).Select(Convert.ToString).ToArray();
        pDataOUT = new object[0];
        pStError = login[0] == "" ? "User missing" : login[1] == "" ? "Password missing" : "";
        if (pStError != "")
            return 1;
        user = login[0];
        pDataOUT = new object[] { user };
        return 0;
    }

    public int Generic(object[] pDataIN, out object[] pDataOUT)
    {
        Call("Generic", null, (object)pDataIN);
        pDataOUT = pDataIN;
        return pDataIN?.Length ?? 0;
    }

    public DateTime BuscarFechaServidor()
    {
        Call("BuscarFechaServidor", null);
        return DateTime.Now;
    }

    public void ActualizarSalidas(string pStCodProg) => Call("ActualizarSalidas", null, pStCodProg);

    public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
    {
        Call("BuscarPathProgramaArreglo", null, pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
        pDataOUT = (pArrPrograma ?? new object[0]).Concat(new object[] { pStParams, pStTipUsua, pStCodUsua }).ToArray();
    }

    public int GenerarRMT(object[] pDataIN)
    {
        Call("GenerarRMT", null, (object)pDataIN);
        return pDataIN?.Length ?? 0;
    }

    public void AsignaEmpresa(object[] pDataIN) => Call("AsignaEmpresa", null, (object)pDataIN);

    public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
    {
        Call("EjecutarSQL", null, (object)pDataIN);
        pDataOUT = new object[] { user }.Concat(pDataIN ?? new object[0]).ToArray();
        pStError = "";
        Thread.Sleep(WriteReplyDelay);
        return 0;
    }

    // Mono's WCF leaves out [ServiceKnownType] when it builds an operation's serializer, so each
    // serializer is given object[] as a known type here.
    class ArrayKnownSerializer : DataContractSerializerOperationBehavior
    {
        public ArrayKnownSerializer(OperationDescription operation) : base(operation) { }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes) =>
            new DataContractSerializer(type, name, ns, knownTypes.Concat(new[] { typeof(object[]) }));

        public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes) =>
            new DataContractSerializer(type, name, ns, knownTypes.Concat(new[] { typeof(object[]) }));
    }

    // Mono's WCF sends a fault without RelatesTo, so the client never matches it to its request, and
    // cannot write the code of a plain FaultException; each fault is built here as a sender fault
    // with the message it carries and the request it answers.
    class FaultReplies : IErrorHandler
    {
        public bool HandleError(Exception error) => false;

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            var refusal = MessageFault.CreateFault(FaultCode.CreateSenderFaultCode("Refused", "http://kactus"), error.Message);
            fault = Message.CreateMessage(version, refusal, "http://www.w3.org/2005/08/addressing/soap/fault");
            fault.Headers.RelatesTo = OperationContext.Current?.IncomingMessageHeaders.MessageId;
        }
    }

    static void Main(string[] args)
    {
        WriteReplyDelay = TimeSpan.FromSeconds(args.Length > 1 ? int.Parse(args[1]) : 0);
        var host = new ServiceHost(typeof(AppServer));
        var endpoint = host.AddServiceEndpoint(typeof(IKBpAsinsWCF), new NetTcpBinding(SecurityMode.None),
            "net.tcp://localhost:" + args[0] + "/IKBpAsinsWCF");
        foreach (var operation in endpoint.Contract.Operations)
        {
            operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
            operation.Behaviors.Add(new ArrayKnownSerializer(operation));
        }
        host.Open();
        foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
            dispatcher.ErrorHandlers.Add(new FaultReplies());
        Console.WriteLine("AppServer ready on " + endpoint.Address);
        Thread.Sleep(Timeout.Infinite);
    }
}
