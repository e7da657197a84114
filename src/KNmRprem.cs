/*
 * Exposes a remote WCF application server to COM clients: KNmRprem holds one IAppServerWcf channel
 * and forwards each Midas.IAppServer provider call and each IKNmRprem program call to the service
 * operation of the same name, turning COM variants into object arrays first. Set_Appserver must
 * run before any other call, because it creates the channel and stores the address used to
 * reconnect. ProgramLogin should run before any call that can reconnect, because its input is kept
 * and replayed. Service faults become COMException with the fault text. Transport failures and
 * timeouts either become COMException with a fixed inactivity message or, in some methods, go
 * through InicializaServer, which rebuilds the channel, logs in again and retries the call once.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using KactusDiscovery;
using KNmRpremBD.ServiceReference;

namespace KNmRpremBD
{
    /// <summary>
    /// The fixed Guid is the interface identity that registered COM clients bind to, so changing it
    /// or reordering members breaks already compiled callers.
    /// </summary>
    [Guid("658C5A8F-69D4-4C41-A377-6547633EB74B")]
    [ComVisible(true)]
    public interface IKNmRprem
    {
        /// <summary>
        /// Must be called before any other member, since it is the only place the channel is
        /// created.
        /// </summary>
        void Set_Appserver(String serverAddress, String serviceName);

        //Base Objects Functions
        Int32 ProgramLogin(Object p_data_in, out Object p_data_out, out String p_txtError);
        Int32 Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(String pStCodProg);
        void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out Object pDataOUT);
        Int32 GenerarRMT(Object pDataIN);
        void AsignaEmpresa(Object pDataIN);
        Int32 EjecutarSQL(Object pDataIN, out Object pDataOUT, out String pStError);
    }

    /// <summary>
    /// ProgId is the name COM clients create the object by; AutoDual also exposes the class's own
    /// members, including the Midas.IAppServer calls, through a generated dual interface.
    /// </summary>
    [ProgId("KNmRpremBD.KNmRprem")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("5534194A-3F4A-4FCA-8335-042E9FC22FCE")]
    
    public class KNmRprem : IKNmRprem, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Null until Set_Appserver runs, and replaced with a new channel on every reconnect.
        /// </summary>
        private IAppServerWcf com;
        /// <summary>
        /// Last login input, kept so InicializaServer can replay the login on a new channel.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Receives the output of a replayed login; only g_Txterror is read afterwards.
        /// </summary>
        object g_data_out;
        String g_Txterror;

        /// <summary>
        /// Remembered so InicializaServer can rebuild the channel with the same endpoint.
        /// </summary>
        String g_serverAddress, g_serviceName;

        /// <summary>
        /// Fixed Spanish text that methods without a retry put after the exception type name in
        /// place of the exception's own message on communication or timeout failures.
        /// </summary>
        String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Does no setup, so every call fails until Set_Appserver has been called.
        /// </summary>
        public KNmRprem()
        {
            
        }

        /// <summary>
        /// Rebuilds the channel and replays the stored login. A return of 1 throws, so the caller
        /// skips its retry. A communication failure during the replayed login makes ProgramLogin
        /// return 0 without throwing, so the caller still retries on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_serverAddress, g_serviceName);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        #region IAppServer Members

        /// <summary>
        /// Retries once after either a communication failure or a timeout.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {

            // FaultException derives from CommunicationException, so it must be caught first;
            // errors raised by the service are reported and never retried.
            try
            {
                var result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is replaced with DBNull.Value, so the COM caller gets a DBNull
                // variant and not an empty one.
                if (result == null)
                    return System.DBNull.Value;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException Ex)
            {
                // The retry sits outside any try, so a second failure leaves as the raw WCF
                // exception and not as a COMException.
                InicializaServer();
                var result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return System.DBNull.Value;
                return result;
            }
            catch (TimeoutException Ex)
            {
                InicializaServer();
                var result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return System.DBNull.Value;
                return result;
            }
            catch (Exception ex)
            {
                // The full type name is joined directly to the message with no separator, for
                // example "System.InvalidCastException" followed at once by the message text.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Retries once after a communication failure or a timeout. Params is normalized into the
        /// object array the contract needs.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            object[] @params;

            // The contract takes a string, so a null command is sent as an empty one.
            if (CommandText == null)
            {
                CommandText = "";
            }

            // DBNull becomes "" here and is then wrapped below, so the service receives a
            // one-element array {""}.
            if (Params is System.DBNull)
            {
                Params = "";
            }

            // An array is passed as is; any other value, such as 5, is wrapped as {5}.
            if (Params is Object[])
            {
                @params = (Object[])Params; 
            }
            else
            {
                @params = new Object[1];
                @params[0] = Params;
            }

            try
            {
                // The service can replace @params through ref, but that only updates the local
                // array.
                var result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref @params, ref OwnerData);
                // Params is reset to "" after every successful call, so the caller never sees
                // parameters returned by the service.
                Params = "";
                return result;
            }
            catch (FaultException ex)
            {
                
                throw new COMException(ex.Message);
            }
            catch (CommunicationException Ex)
            {
                InicializaServer();
                var result =com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref @params, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException Ex)
            {
                InicializaServer();
                var result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref @params, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Retries once after a communication failure, but reports a timeout with the inactivity
        /// message.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] data;

            if (Data is System.DBNull)
            {
                data = new Object[1];
                data[0] = ""; 
            }
            else
            {
                // This cast runs before the try, so a non-array Data throws InvalidCastException
                // without being wrapped in a COMException.
                data = (Object[])Data;
            }

            try
            {
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (FaultException ex)
            {
                
                throw new COMException(ex.Message);
            }
            catch (CommunicationException Ex)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same error handling as AS_DataRequest: a communication failure reconnects and retries,
        /// and a timeout is reported.
        /// </summary>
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
            catch (CommunicationException Ex)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same error handling as AS_DataRequest. OwnerData is passed through by ref in both the
        /// first call and the retry.
        /// </summary>
        public object AS_GetParams(String ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                
                throw new COMException(ex.Message);
            }
            catch (CommunicationException Ex)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same error handling as AS_DataRequest. Row is passed through without normalization.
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
            catch (CommunicationException Ex)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Never reconnects. A communication failure is reported with its own message and not with
        /// the inactivity text.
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
            catch (CommunicationException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        #region IKNmRprem Members

        /// <summary>
        /// Stores the endpoint for later reconnects before building the channel, so
        /// InicializaServer reuses whatever was set last.
        /// </summary>
        public void Set_Appserver(String serverAddress, String serviceName)
        {
            g_serverAddress = serverAddress;
            g_serviceName = serviceName;

            // Each call builds a new channel, so the old one is aborted first; it may be faulted
            // after a lost connection.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // The Channel of a new ServiceWrapper becomes the proxy for every later call and is
            // the object Dispose closes.
            com = new ServiceWrapper<IAppServerWcf>(serverAddress, serviceName).Channel;
        }

        #region Base Objects Functions

        /// <summary>
        /// Stores the input before calling the service, so a later reconnect replays this login
        /// even if this call fails.
        /// </summary>
        public Int32 ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                // The cast runs inside the try, so a non-array input comes back as a COMException.
                object[] data_in = (Object[])p_data_in;

                object[] data_out;
                var result = com.ProgramLogin(data_in, out data_out, out p_txtError);
                p_data_out = data_out;
                
                return result;
            }
            catch (FaultException ex)
            {
                
                throw new COMException(ex.Message);
            }
            catch (CommunicationException Ex)
            {
                // Transport failures do not throw here. The method returns 0 with p_data_out set
                // to a boxed 0, not an array, and the exception text in p_txtError.
                p_data_out = 0;
                p_txtError = Ex.Message;
                return 0;
            }
            catch (TimeoutException Ex)
            {
                p_data_out = 0;
                p_txtError = Ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// Never reconnects. Communication failures and timeouts both become COMException with the
        /// inactivity message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pDataIN_array;
            // DBNull is sent as the one-element array {""}, matching AS_DataRequest.
            if (pDataIN is System.DBNull )
            {
                pDataIN_array = new object[1];
                pDataIN_array[0] = ""; 
            }
            else
            {
                // This cast runs before the try, so a non-array input throws InvalidCastException
                // without being wrapped.
                pDataIN_array = (Object[])pDataIN;
            }

            try
            {
                object[] pData_out;
                var result = com.Generic(pDataIN_array, out pData_out);
                pDataOUT = pData_out;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Never reconnects. The messages here and in the methods below use two spaces between the
        /// type name and the text.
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
            catch (CommunicationException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Fire-and-forget call with no result. Failures surface only as COMException.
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
            catch (CommunicationException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }


        /// <summary>
        /// The cast runs inside the try, so a non-array pArrPrograma is reported as a COMException
        /// with its type name.
        /// </summary>
        public void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out Object pDataOUT)
        {
            try
            {
                Object[] pData_out;
                com.BuscarPathProgramaArreglo((Object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pData_out);
                pDataOUT = pData_out;
            }
            catch (FaultException ex)
            {
                
                throw new COMException(ex.Message);
            }
            catch (CommunicationException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The integer result comes straight from the service. There is no retry.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((Object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Same error handling as GenerarRMT, with no result returned.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((Object[])pDataIN);
            }
            catch (FaultException ex)
            {
                
                throw new COMException(ex.Message);
            }
            catch (CommunicationException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Retries once after either a communication failure or a timeout, like AS_ApplyUpdates.
        /// </summary>
        public int EjecutarSQL(Object pDataIN, out Object pDataOUT, out String pStError)
        {
            try
            {
                var pDataIN_array = (Object[])pDataIN;

                object[] pData_out;
                var result = com.EjecutarSQL(pDataIN_array, out pData_out, out pStError);
                pDataOUT = pData_out;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException Ex)
            {
                InicializaServer();
                // The retry casts pDataIN again. Its own failure is not caught, and it leaves as
                // the raw exception.
                var pDataIN_array = (Object[])pDataIN;
                object[] pData_out;
                var result = com.EjecutarSQL(pDataIN_array, out pData_out, out pStError);
                pDataOUT = pData_out;
                return result;
            }
            catch (TimeoutException Ex)
            {
                InicializaServer();
                var pDataIN_array = (Object[])pDataIN;
                object[] pData_out;
                var result = com.EjecutarSQL(pDataIN_array, out pData_out, out pStError);
                pDataOUT = pData_out;
                return result;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Closes the channel cleanly when possible. A faulted channel is aborted instead, because
        /// Close on a faulted WCF channel throws.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        } 
    }
}
