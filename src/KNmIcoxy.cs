/*
 * Forwards calls from COM clients to a WCF service channel and turns every failure into a
 * COMException. Set_Appserver stores two connection values and builds the channel in the shared
 * field com, which every other method then calls through. ProgramLogin stores its input so that
 * InicializaServer can later rebuild the channel and log in again with the same data. Some methods
 * react to a communication failure by calling InicializaServer and repeating the call once, and
 * the timeout handling differs from method to method. Loosely typed COM arguments are reshaped
 * into the object[] parameters the service contract expects.
 */
using KactusDiscovery;
using KNmIcoxyBD.ServiceReference;
using Midas;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;


namespace KNmIcoxyBD
{
    /// <summary>
    /// The fixed GUID is the identity COM clients bind to; because the interface is dual by
    /// default, reordering or removing members shifts vtable slots for early-bound clients.
    /// </summary>
    [ComVisible(true)]
    [Guid("14F75F93-0D31-408C-9C0C-FDAE27BB1FC2")]
    public interface IKNmIcoxy
    {

        /// <summary>
        /// Must run before any other member, since each one calls through the channel it creates;
        /// until then those calls hit a null reference, which the general catch blocks rethrow as
        /// COMException.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        /// <summary>
        /// The p_data_in passed here is replayed by InicializaServer whenever a method reconnects.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual publishes a class interface holding every public member, so COM clients can also
    /// reach the AS_ methods and Dispose directly through the ProgId.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("406D8C24-5BEE-43B3-82B3-A3073CA46267")]
    [ProgId("KNmIcoxyBD.KNmIcoxy")]
    public class KNmIcoxy : IKNmIcoxy, IAppServer, IDisposable
    {
        /// <summary>
        /// Channel shared by all methods; Set_Appserver replaces it, and Dispose closes or aborts
        /// it.
        /// </summary>
        IKNmIcoxyWCF com;
        /// <summary>
        /// Last login input, kept so a reconnect can log in again without the COM caller supplying
        /// it.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Receives the output of a replayed login; only g_Txterror is read afterwards, as the text
        /// of the exception thrown when the relogin returns 1.
        /// </summary>
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// Connection values kept for InicializaServer, which passes them back into Set_Appserver.
        /// </summary>
        string g_valueA;
        string g_valueB;

        /// <summary>
        /// User-facing text appended to the exception type name for timeouts and some communication
        /// failures. In some methods the two are joined with no separator, so a timeout reads as
        /// "System.TimeoutException" followed directly by this sentence.
        /// </summary>
        string Message ="El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        #region Apply Updates

        /// <summary>
        /// Sends a delta to the service and, after a communication failure, reconnects and sends it
        /// once more.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object ret = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // Replacing null with DBNull.Value hands the COM caller a Null variant rather than
                // an Empty one.
                if (ret == null)
                    return DBNull.Value;
                else
                    return ret;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so the compiler requires
                // this catch to stay above the CommunicationException one; server-side faults
                // therefore never trigger a reconnect.
                throw new COMException(ex.Message);
            }

            catch (CommunicationException)//servidor cayd
            {
                //Comunicacion no se reconoce, reintentando...
                InicializaServer();

                // The retry is not guarded: if it throws again, the exception leaves this catch
                // block as it is, without being turned into a COMException.
                object ret = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (ret == null)
                    return DBNull.Value;
                else
                    return ret;
            }
            catch (TimeoutException te)
            {
                // Reconnecting here gives the next call a fresh, logged-in channel even though
                // this call still fails.
                InicializaServer();

                // A timeout does not prove the first call failed on the server, so the delta is
                // not sent a second time.
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion

        #region AS_GetRecords

        /// <summary>
        /// The contract needs a non-null CommandText and Params as object[], so both are normalized
        /// before the try block.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }
            // A Params value of DBNull becomes {""}, a scalar such as 5 becomes {5}, an object[]
            // is passed through, and null becomes {null}.
            if (Params is DBNull)
                Params = "";

            object[] oArray;
            if (Params is object[])
            {

                oArray = (object[])Params;
            }
            else
            {
                oArray = new object[1];
                oArray[0] = Params;
            }

            try
            {
                // oArray goes by ref, but Params is then set to an empty string, so values the
                // service writes back into the array do not reach the caller.
                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oArray, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)//servidor cayd
            {
                //Comunicacion no se reconoce, reintentando...
               InicializaServer();

                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oArray, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates, a timeout here also reconnects and repeats the read
                // once.
                InicializaServer();
             
                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oArray, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion


        #region AS_DataRequest

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] oArray;
            // Any value other than DBNull is cast to object[] outside the try block, so a
            // non-array throws an InvalidCastException that the catch blocks below do not wrap.
            if (!(Data is DBNull))
            {
                oArray = (object[])Data;
            }
            else
            {
                oArray = new object[1];
                oArray[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, oArray);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)//servidor cayd
            {
                //Comunicacion no se reconoce, reintentando...
                InicializaServer();
                // The call is repeated once on the rebuilt channel; a second failure propagates
                // unwrapped.
                return com.AS_DataRequest(ProviderName, oArray);
            }
            catch (TimeoutException te)
            {
                // A timeout is reported without reconnecting, so the next call reuses the same
                // channel.
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion
        #region AS_GetProviderNames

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
            catch (CommunicationException)//servidor cayd
            {
                //Comunicacion no se reconoce, reintentando...
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion
        #region AS_GetParams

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
            catch (CommunicationException)//servidor cayd
            {
                //Comunicacion no se reconoce, reintentando...
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }
        #endregion
        #region AS_RowRequest

        /// <summary>
        /// Row goes to the service unchanged, with no array conversion as done for Data in
        /// AS_DataRequest.
        /// </summary>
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
            catch (CommunicationException)//servidor cayd
            {
                //Comunicacion no se reconoce, reintentando...
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion

        #region AS_Execute

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {

            try
            {
                // Params and OwnerData are ref, so values the service returns in them flow back to
                // the COM caller.
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)//servidor cayd
            {
                // A communication failure here neither reconnects nor retries; only the exception
                // message reaches the caller.
                throw new COMException(e.Message);
  
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion

        #region ProgramLogin
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the call, so even a failed login leaves it available
                // for later reconnects.
                g_data_in = p_data_in;
                object[] oArray = (object[])p_data_in;
                object[] valor;
                // The service returns object[], which is assigned to the object out parameter so
                // COM receives it as a variant.
                int ret = com.ProgramLogin(oArray, out valor, out p_txtError);
                p_data_out = valor;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)//servidor cayd
            {
                // Communication failures and timeouts return 0 with the error text instead of
                // throwing. InicializaServer only treats a return of 1 as a failed login, so a
                // relogin that cannot reach the server lets the retry go ahead.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException te)
            {
                p_data_out = 0;
                p_txtError = te.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }
        #endregion

        #region NUEVOS

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] oArray;
            // A DBNull input is sent as {""}; any other value must be an object[], and the cast
            // throws otherwise.
            if (pDataIN is DBNull)
            {
                oArray = new object[1];
                oArray[0] = "";
            }
            else
            {
                oArray = (object[])pDataIN;
            }

            try
            {
                object[] Valor;
                int ret = com.Generic(oArray, out Valor);
                pDataOUT = Valor;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)//servidor cayd
            {
                // No reconnect or retry here; communication failures and timeouts both produce the
                // type name followed by the inactivity message.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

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
            catch (CommunicationException e)//servidor cayd
            {
                // This method and those after it separate the type name from the message with two
                // spaces.
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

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
            catch (CommunicationException e)//servidor cayd
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);

            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // Here the cast is inside the try block, so a non-array input reaches the general
                // catch and becomes a COMException.
                object[] oArray = (object[])pArrPrograma;
                object[] Valor;
                com.BuscarPathProgramaArreglo(oArray, pStParams, pStTipUsua, pStCodUsua, out Valor);
                pDataOUT = Valor;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)//servidor cayd
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] oArray = (object[])pDataIN;
                return com.GenerarRMT(oArray);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)//servidor cayd
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] oArray = (object[])pDataIN;
                com.AsignaEmpresa(oArray);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)//servidor cayd
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] oArray = (object[])pDataIN;
                object[] Valor;
                int pRespuesta = com.EjecutarSQL(oArray, out Valor, out pStError);
                pDataOUT = Valor;
                return pRespuesta;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)//servidor cayd
            {
                // EjecutarSQL retries after a communication failure, just as AS_ApplyUpdates does.
                // After a timeout it reconnects but does not run the statement again.
                InicializaServer();

                // The array is cast again because the locals declared in the try block are not in
                // scope inside the catch.
                object[] oArray = (object[])pDataIN;
                object[] Valor;
                int pRespuesta = com.EjecutarSQL(oArray, out Valor, out pStError);
                pDataOUT = Valor;
                return pRespuesta;
            }
            catch (TimeoutException te)
            {
                // The timeout path reconnects for later calls but still reports this call as
                // failed.
                InicializaServer();

                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion

        private void InicializaServer()
        {
            // Rebuilds the channel from the stored connection values, then logs in again with the
            // stored input; both must have been set by earlier calls to Set_Appserver and
            // ProgramLogin.
            Set_Appserver(g_valueA, g_valueB);
            // A return of 1 counts as a rejected login and stops the retry with the server's error
            // text; g_data_out and g_Txterror are reused on every reconnect.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;
            // The previous channel is aborted before it is replaced.
            if (com != null)
                ((IClientChannel)com).Abort();
            // The values are stored first so that InicializaServer can rebuild this same
            // connection later.
            com = new ServiceWrapper<IKNmIcoxyWCF>(valueA, valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }

        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                // A faulted channel cannot be closed normally, so it is aborted straight away.
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    // Close can fail when the server does not answer, so the channel is then aborted.
                    try
                    {
                        channel.Close();
                    }
                    catch (CommunicationException)
                    {
                        channel.Abort();
                    }
                    catch (TimeoutException)
                    {
                        channel.Abort();
                    }
                }
            }
        }
    }
}
