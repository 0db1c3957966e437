/*
 * Exposes a remote application server to COM clients by forwarding each call over a WCF session
 * channel. On the way it turns COM variants into the object[] shapes the service contract expects,
 * and service errors into COMException. Set_Appserver must run first to build the channel, and
 * ProgramLogin must run next because the contract requires a session; both calls leave their
 * inputs in fields. InicializaServer reads those fields to rebuild the channel and replay the
 * login, which lets several methods retry once after a CommunicationException. Which failures are
 * retried, reported with the session-expired text, or just rethrown differs per method, so read
 * each catch list on its own.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;
using KBpAsinsBD.ServiceReference;

namespace KBpAsinsBD
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("1CF1191A-CF5D-4495-9F4A-5942740BA647")]
    [ProgId("KBpAsinsBD.KBpAsins")]
    public class KBpAsins : IKBpAsins, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Session-expired text appended directly after an exception type name. Generic and the
        /// IAppServer methods add it with no separator, giving "System.TimeoutException"
        /// immediately followed by the text; the other IKBpAsins methods insert two spaces.
        /// </summary>
        private readonly string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// WCF channel proxy for the current endpoint; it stays null until Set_Appserver runs, and
        /// the forwarding methods dereference it without a null check.
        /// </summary>
        private IKBpAsinsWCF com = null;


        /// <summary>
        /// Last login input and output kept for InicializaServer: g_data_in is overwritten on every
        /// ProgramLogin call, even one that then fails, and g_data_out receives the replayed
        /// login's output.
        /// </summary>
        private object g_data_in, g_data_out;
        /// <summary>
        /// Last login error text and endpoint; Set_Appserver stores host and port so that a
        /// reconnect can pass the same values back in.
        /// </summary>
        private string g_Txterror, g_host, g_port;

        /// <summary>
        /// Rebuilds the channel from the last endpoint values and replays the last login. Requires
        /// Set_Appserver and ProgramLogin to have run before; a login result of 1, or a login that
        /// does not reach the server, is treated as failure and thrown with its error text.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            // ProgramLogin returns 0 with the integer 0 as data on communication and timeout
            // failures, so that result is a failure here too.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1 || g_data_out is int)
            {
                // This COMException is raised from inside the caller's catch block, so it escapes
                // that method and the retried operation is never sent.
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Aborts the previous channel and replaces it; callers must log in again because the
        /// service contract requires a session.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            ((IClientChannel)com)?.Abort();
            // The endpoint is recorded before the channel is replaced, and InicializaServer later
            // passes these same fields back into this method.
            g_host = host;
            g_port = port;

            // The channel is used through IKBpAsinsWCF and is also cast to IClientChannel for
            // Abort, Close and State.
            com = new ServiceWrapper<IKBpAsinsWCF>(host, port).Channel;
        }

        #region Implementation of IAppServer

        /// <summary>
        /// Retries exactly once after reconnecting from a communication failure; a second
        /// communication failure in the retry is not caught and escapes as a WCF exception rather
        /// than a COMException. A timeout is reported, not retried, since the server may already
        /// have applied the changes.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                var result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop marshals as a Null
                // variant rather than an empty one.
                if (result == null)
                    return DBNull.Value;
                else
                    return result;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this catch must stay
                // above the CommunicationException one; a server-side fault is then reported with
                // its message instead of triggering a reconnect and resend.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                var result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return DBNull.Value;
                else
                    return result;
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // Any remaining exception is wrapped as its type name followed directly by its
                // message.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes COM arguments before forwarding: a null CommandText becomes "". A DBNull
        /// Params becomes "", and any non-array Params is wrapped, so Params = 5 is sent as {5} and
        /// DBNull as {""}, while an object[] is sent as is. Unlike the other IAppServer methods,
        /// this one also reconnects and resends after a TimeoutException.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";
            if (Params is DBNull)
                Params = "";

            object[] arrParams;

            if (Params is object[])
                arrParams = (object[])Params;
            else
            {
                arrParams = new object[1];
                arrParams[0] = Params;
            }

            try
            {
                var result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                // On success the caller's Params is set to "" rather than to the arrParams
                // returned by the service.
                Params = "";
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                var result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // A timeout takes the same reconnect-and-resend path as a communication failure;
                // an exception from the resend propagates unconverted.
                InicializaServer();
                var result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull, which is sent as the one-element array {""}, or an object[]. The
        /// cast runs before the try, so any other type raises InvalidCastException directly instead
        /// of a COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arrData;
            
            if (!(Data is DBNull))
                arrData = (object[])Data;
            else
            {
                arrData = new object[1];
                arrData[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, arrData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, arrData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// OwnerData is passed to the service by reference.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other IAppServer methods, a communication failure is not retried here; it
        /// becomes a COMException carrying only the WCF message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        #region Implementation of IKBpAsins

        /// <summary>
        /// The input is stored before the call so that InicializaServer can replay it. It must be
        /// an object[]; a failed cast surfaces through the final catch as a COMException carrying
        /// only its message.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;

                int vIntRetorno = com.ProgramLogin((object[])p_data_in, out var arrOut, out p_txtError);
                p_data_out = arrOut;
                return vIntRetorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Communication and timeout failures return 0 with the boxed integer 0 as data and
                // the WCF message as error text. A successful call puts the service's object[] in
                // p_data_out, so the data type tells the two kinds of 0 result apart.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as {""}; otherwise pDataIN must be an object[], and it is cast
        /// before the try. Communication failures are not retried here and report the
        /// session-expired text.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrData;

            if (pDataIN is DBNull)
            {
                arrData = new object[1];
                arrData[0] = "";
            }
            else
            {
                arrData = (object[])pDataIN;
            }

            try
            {
                int vIntRetorno = com.Generic(arrData, out var arrOut);
                pDataOUT = arrOut;
                return vIntRetorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Server date lookup; no failure is retried, and the wrapped messages join the type name
        /// and the text with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards the program code with no retry; failures are mapped exactly as in
        /// BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object[]. The cast is inside the try, so a wrong type becomes a
        /// COMException through the last catch, and pDataOUT is assigned only when the call
        /// returns.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out var arrOut);
                pDataOUT = arrOut;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer unchanged; pDataIN must be an object[], and no failure is
        /// retried.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends pDataIN as an object[] and returns nothing, so the caller learns of a failure only
        /// through the COMException.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Retries once after reconnecting from a communication failure, so a statement whose reply
        /// was lost may run twice on the server; a timeout is reported, not retried.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                // On retry the whole request is sent again, and pDataOUT and pStError then come
                // from the second call.
                int vIntRetorno = com.EjecutarSQL((object[])pDataIN, out var arrOut, out pStError);
                pDataOUT = arrOut;
                return vIntRetorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                int vIntRetorno = com.EjecutarSQL((object[])pDataIN, out var arrOut, out pStError);
                pDataOUT = arrOut;
                return vIntRetorno;
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Close on a Faulted channel throws, so a faulted channel is aborted instead, while a
        /// channel in any other state gets a graceful Close.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }
    }
}
