/*
 * Declares the COM-visible contract, under a fixed interface GUID, that KBpAsins implements
 * alongside its data-provider methods. Arrays and records cross COM untyped as object parameters,
 * and the implementation casts them to object[] before forwarding.
 */
using System;
using System.Runtime.InteropServices;

namespace KBpAsinsBD
{
    [ComVisible(true)]
    [Guid("E1AEA8D5-40C6-41E9-A4AB-0D2B73E7E5B6")]
    public interface IKBpAsins
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
