/*
 * Invoice data handed from the POS to the signer: a header with client, currency and totals, plus
 * lines and payment methods, with derived members that filter or re-sign values. Factura only
 * combines successive percentage discounts. IDocumentoSelectionData exposes just the ID the signer
 * needs, and IFactura declares nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IPoint.Entities
{
    public interface IDocumentoSelectionData
    {
        /// <summary>
        /// This is the only member the signer interface relies on to identify a document.
        /// </summary>
        long ID { get; }
    }

    public interface IFactura
    {
    }

    public class Factura
    {
        //dos descuentos porcentuales sucesivos como un solo porcentaje
        public static decimal MultipicarDescuentos(decimal descuento1, decimal descuento2)
        {
            // 10 and 20 give 100 - 90 * 80 / 100 = 28, not 30, because the second discount applies
            // to what remains.
            return 100 - (100 - descuento1) * (100 - descuento2) / 100;
        }
    }

    public class FacturaSelectionData : IDocumentoSelectionData, IFactura
    {
        /// <summary>
        /// The example host uses this value as ID_Documento and ID_DOCUMENTO in its own tables.
        /// </summary>
        public long ID { get; set; }
        public long IDSucursal { get; set; }
        public string NroRegImpositivoSucursal { get; set; }
        public string SerieInterna { get; set; }
        public DateTime FechaDocumento { get; set; }
        public bool TipoDocumentoEsDevolucion { get; set; }
        /// <summary>
        /// Same type nested, so an annulment references the full data of the original invoice.
        /// </summary>
        public FacturaSelectionData FacturaAnulacion { get; set; }
        public long? FacturaAnulacionNumeroInterno { get; set; }

        public long? IDCliente { get; set; }
        public string Cliente { get; set; }
        public long? ClienteIDTipoDocIdentidad { get; set; }
        public string ClienteNroDocumento { get; set; }
        public string ClienteRUT { get; set; }
        public string NumRegImpositivo { get; set; }

        public string MonedaCodigo { get; set; }
        public decimal TotalFinalIVAIncl { get; set; }
        /// <summary>
        /// A double, unlike the decimal amounts, so combining it with them needs an explicit
        /// conversion.
        /// </summary>
        public double DescuentoTotalPorcentajeSinConsiderarVales { get; set; }
        public decimal Redondeo { get; set; }
        public decimal Recargo { get; set; }
        public string Observaciones { get; set; }

        /// <summary>
        /// Both lists start empty so the derived members work on a new instance; explicitly setting
        /// them to null would make those members throw.
        /// </summary>
        public List<FacturaLineaSelectionData> Lineas { get; set; } = new List<FacturaLineaSelectionData>();
        public List<FacturaMedioPagoSelectionData> MediosPago { get; set; } = new List<FacturaMedioPagoSelectionData>();

        /// <summary>
        /// Digits only: "1.234.567-8" gives "12345678", and null gives "".
        /// </summary>
        public string ClienteNroDocumentoAsNumber => new string((ClienteNroDocumento ?? "").Where(char.IsDigit).ToArray());

        /// <summary>
        /// Drops only zero-quantity lines, so negative quantities stay; the filter is lazy and
        /// reruns on each enumeration.
        /// </summary>
        public IEnumerable<IFacturaLinea> LineasReales => Lineas.Where(x => x.Cantidad != 0);

        /// <summary>
        /// Excludes only Vale payments; cash and card stay.
        /// </summary>
        public IEnumerable<FacturaMedioPagoSelectionData> MediosPagoSinVale => MediosPago.Where(x => x.TipoMedioPago != TipoMPago.Vale);

        //siempre viene al reves: negativo=Recargo positivo=Descuento
        public decimal RedondeoConSigno => -Redondeo;
        /// <summary>
        /// Recargo 5 gives -5, and Redondeo -0.30 gives 0.30.
        /// </summary>
        public decimal RecargoConSigno => -Recargo;

        public decimal GetTotalInteresesPlanesPago()
        {
            // Sums over all payment methods, Vale included; an empty list gives 0.
            return MediosPago.Sum(x => x.InteresPlanPago);
        }
    }

    public interface IFacturaLinea
    {
        string TextoLinea { get; }
        string CodigoSKU { get; }
        string CodigoGTIN { get; }
        decimal Cantidad { get; }
        decimal PrecioUnitario { get; }
        decimal Impuesto { get; }
        decimal Descuento { get; }
        decimal DescuentoUsuarioYPromoReglas { get; }
        decimal TotalLinea { get; }
        bool IsValeAutoGenerado { get; }
        bool IsValeMedioPago { get; }
    }

    public class FacturaLineaSelectionData : IFacturaLinea
    {
        public string TextoLinea { get; set; }
        public string CodigoSKU { get; set; }
        public string CodigoGTIN { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal Impuesto { get; set; }
        public decimal ImpuestoInterno { get; set; }
        public decimal Descuento { get; set; }
        public decimal DescuentoUsuarioYPromoReglas { get; set; }
        public decimal TotalLinea { get; set; }
        public decimal ImporteLineaDescIncludios { get; set; }
        public bool IsValeAutoGenerado { get; set; }
        public bool IsValeMedioPago { get; set; }
    }

    public class FacturaMedioPagoSelectionData
    {
        public TipoMPago TipoMedioPago { get; set; }
        public string TipoMedioPagoCodigo { get; set; }
        public decimal Monto { get; set; }
        public string TarjetaNombre { get; set; }
        public int TarjetaCreditoCuotas { get; set; }
        public decimal InteresPlanPago { get; set; }
    }
}
