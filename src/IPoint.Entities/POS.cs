/*
 * Data types shared between the POS and the signer. POS holds the ids that CrearFirmador parses,
 * RetornoFirmaFactura the result that Firmar prints and stores, and the enums hold the state and
 * document codes.
 */
using System;

namespace IPoint.Entities
{
    public class POS
    {
        /// <summary>
        /// Null when the setting is missing or not numeric.
        /// </summary>
        public int? CAEPosID { get; set; }
        public int? CAEAPosID { get; set; }
        /// <summary>
        /// 0 when IDSucursal is missing or not numeric.
        /// </summary>
        public long IDSucursal { get; set; }
    }

    public class RetornoFirmaFactura
    {
        public string Serie { get; set; }
        public string Numero { get; set; }
        public string CodSeguridad { get; set; }
        public string URL_QR { get; set; }
        public long Inicio_CAE { get; set; }
        public long Fin_CAE { get; set; }
        public string XML_GENERADO { get; set; }
        public long NumeroAutorizacionCAE { get; set; }
        public DateTime Hora_Firmado { get; set; }
        public DateTime Vencimiento_CAE { get; set; }
        /// <summary>
        /// A plain int rather than the TipoCFE enum.
        /// </summary>
        public int TipoCFE { get; set; }
        /// <summary>
        /// Firmar stores this value as its integer in CFE_DATA.Estado.
        /// </summary>
        public EstadoCFE Estado { get; set; }
    }

    public class RetornoPrintFactura
    {
    }

    public class EstadoCAE
    {
    }

    /// <summary>
    /// These integers end up in the database, so renumbering them changes the meaning of rows
    /// already stored.
    /// </summary>
    public enum EstadoCFE
    {
        Creado = 1,
        NoEnviado = 2,
        Anulado = 3
    }

    public enum TipoCFE
    {
        BoletaVenta = 101,
        NCreditoBoleta = 102,
        eFactura = 111,
        eNotaCredito = 112,
        /// <summary>
        /// Each contingency code is its normal counterpart plus 100: 101 and 201, 102 and 202, 111
        /// and 211, 112 and 212.
        /// </summary>
        BoletaVentaContingencia = 201,
        NCreditoBoletaContingencia = 202,
        eFacturaContingencia = 211,
        eNotaCreditoContingencia = 212
    }

    public enum TipoDocIdentidad
    {
        CédulaRUC = 1,
        DNI = 2,
        Pasaporte = 3
    }

    public enum TipoMPago
    {
        Efectivo = 1,
        Tarjeta = 2,
        Vale = 3
    }
}
