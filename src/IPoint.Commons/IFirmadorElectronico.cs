/*
 * Interface through which the POS drives the signer. It covers signing, deleting and querying
 * documents, sending and counting pending invoices, CAE ranges and certificate alerts.
 */
using IPoint.Entities;
using System;
using System.Collections.Generic;
using System.Data;

namespace IPoint.Commons.Interfaces
{
    //contrato por el que el POS llama al firmador electrónico
    public interface IFirmadorElectronico
    {
        /// <summary>
        /// Takes IDocumentoSelectionData, so any type exposing an ID fits; the example host passes
        /// FacturaSelectionData.
        /// </summary>
        RetornoFirmaFactura FirmarFactura(IDocumentoSelectionData documento);
        void DeleteFactura(long idDocumento, bool controlarFacturaNoFirmada);
        void MarcarFacturaParaNoFirmar(Int64 iD);
        EstadoCFE? GetEstadoFactura(Int64 iD);
        DateTime? GetMinFechaComprobanteEFacturaSinSincro();
        bool ImplementsGetSiguienteNumeroCFE();
        RetornoPrintFactura GetSiguienteNumeroCFE(IFactura factura);
        /// <summary>
        /// The callback is optional and defaults to null; the example host passes Console.WriteLine
        /// as a method group.
        /// </summary>
        void EnvioFacturasPendientes(Action<String> ReplicationStatusCallBack = null);
        /// <summary>
        /// The example host prints the returned count directly.
        /// </summary>
        Int32 GetCantidadFacturasPendientes(Action<String> ReplicationStatusCallBack = null, Boolean mostrarInfoEmpresa = false);
        bool FirmadorRangoCAEsPorInstalacion();
        void SolicitarCAES(List<Tuple<int, int>> LstTipoCFE, string ruc, Action<string> ReplicationStatusCallBack = null);
        DataTable GetCAEs();
        List<EstadoCAE> GetEstadoCAEs();
        /// <summary>
        /// Both returns a list and reports through the callback; the example host ignores the list.
        /// </summary>
        List<EstadoCAE> MostrarAlertaCAEs(Action<string> ReplicationStatusCallBack);
        DataTable GetCertificadosElectronicos();
        void MostrarAlertaCertificados(Action<string> ReplicationStatusCallBack);
    }
}
