/*
 * Numeric codes for receiver documents, document kinds, amounts, modifications, statuses, VAT
 * rates, codes, prices, tributes, tax treatment, dates and delivery. Every member has an explicit
 * value, so casting yields that value and not the declaration position.
 */
namespace FacturacionElectronica_Facturante
{
    //códigos de la API de Facturante

    //tipo de documento del receptor
    public enum DocumentType
    {
        /// <summary>
        /// No member has code 2; casting 2 to this enum still succeeds but matches no name.
        /// </summary>
        RUT = 1,
        ID = 3,
        Passport = 4,
        DNI = 5
    }

    public enum GeneralDocumentType
    {
        BasicalDocument = 1,
        DevolutionDocument = 2
    }

    //1 importe, 2 porcentaje
    public enum AmountType
    {
        Amount = 1
    }

    public enum ModificationsType
    {
        Discount = 1,
        PriceIncrease = 2
    }

    /// <summary>
    /// Casting an integer outside 1–4 doesn't throw; it produces an unnamed value.
    /// </summary>
    public enum EstadoFacturante
    {
        Registered = 1,
        AwaitingApproval = 2,
        Authorized = 3,
        Rejected = 4
    }

    //alícuotas de IVA con los códigos de AFIP
    public enum Vat
    {
        NonTaxedAndNotPayable = 1,
        PuedeSolicitarIVAMinimo = 3,
        Minimum = 4,
        Basic = 5,
        AdditionalTax = 6,
        Reduced2Rate = 8,
        Reduced1Rate = 9
    }

    public enum CodeType
    {
        CodeEAN128User = 1,
        OtroCodigo = 2
    }

    public enum PriceType
    {
        UnitPriceIncludingVAT = 2
    }

    public enum Tributes
    {
        ObjetoSuntuario = 4
    }

    public enum TaxTreatment
    {
        INComprador = 1,
        ConsumerOrFinal = 5
    }

    public enum DateTypes
    {
        IssueDate = 1
    }

    public enum DeliveryMethods
    {
        Email = 1
    }
}
