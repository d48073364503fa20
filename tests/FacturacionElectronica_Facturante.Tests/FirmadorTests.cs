using IPoint.Commons.Exceptions;
using IPoint.Commons.Interfaces;
using IPoint.Entities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace FacturacionElectronica_Facturante.Tests
{
    [Collection("StandIns")]
    public class FirmadorTests
    {
        const string SinFacturante = "http://127.0.0.1:1/";
        const string UltimoCAEA_FB = "SELECT LastNumber FROM Facturante_Contingency_Data WHERE POSId=3 AND DocumentType=3 AND GeneralType=1";
        readonly StandIns standIns;
        readonly IFirmadorElectronico firmador;

        public FirmadorTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.Sql("DELETE FROM ENVIO_PENDIENE_FACTURANTE; DELETE FROM Facturante_Contingency_Data; DELETE FROM Documento; DELETE FROM CFE_DATA; DELETE FROM Cliente");
            firmador = standIns.Firmador();
        }

        static JObject Qr(string url)
        {
            return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(url.Substring("https://www.afip.gob.ar/fe/qr/?p=".Length))));
        }

        [Fact]
        public void FirmaOnlinePorCAEYGuardaLosDatosDeContingencia()
        {
            var retorno = standIns.Firmar(firmador, StandIns.Venta(2001));

            Assert.Equal((int)TipoCFE.BoletaVenta, retorno.TipoCFE);
            Assert.Equal("B", retorno.Serie);
            Assert.Matches(@"^[1-9]\d*$", retorno.Numero);
            Assert.Matches(@"^\d{14}$", retorno.NumeroAutorizacionCAE.ToString());
            Assert.Equal(DateTime.Today.AddDays(10), retorno.Vencimiento_CAE);
            Assert.Equal(EstadoCFE.Creado, retorno.Estado);
            var qr = Qr(retorno.URL_QR);
            Assert.Equal(retorno.NumeroAutorizacionCAE, (long)qr["codAut"]);
            Assert.Equal(int.Parse(retorno.Numero), (int)qr["nroCmp"]);
            Assert.Equal(4, standIns.Sql("SELECT COUNT(*) FROM Facturante_Contingency_Data WHERE POSId=3 AND AuthorizationCode_Current IS NOT NULL"));
            Assert.Equal((int)EstadoCFE.Creado, standIns.Sql("SELECT Estado FROM CFE_DATA WHERE ID_DOCUMENTO=2001"));
        }

        [Theory]
        [InlineData("30-11111111-2", false, TipoCFE.eFactura)]
        [InlineData("30-11111111-2", true, TipoCFE.eNotaCredito)]
        [InlineData(null, true, TipoCFE.NCreditoBoleta)]
        public void CadaTipoDeComprobanteTieneSuTipoCFE(string rut, bool devolucion, TipoCFE tipo)
        {
            var venta = StandIns.Venta(devolucion ? 2100 : 2200);
            venta.NumRegImpositivo = venta.ClienteRUT = rut;
            venta.TipoDocumentoEsDevolucion = devolucion;
            venta.FacturaAnulacion = new FacturaSelectionData { SerieInterna = "0002", FechaDocumento = DateTime.Today };
            venta.FacturaAnulacionNumeroInterno = 1;
            venta.ID += (int)tipo;

            Assert.Equal((int)tipo, standIns.Firmar(firmador, venta).TipoCFE);
        }

        [Fact]
        public void RechazaElDocumentoInvalidoSinUsarCAEA()
        {
            standIns.Firmar(firmador, StandIns.Venta(2301));
            const string NumerosCAEA = "SELECT SUM(LastNumber) FROM Facturante_Contingency_Data";
            var numerosCAEA = standIns.Sql(NumerosCAEA);
            var facturaASinReceptor = StandIns.Venta(2302);
            facturaASinReceptor.NumRegImpositivo = "30-11111111-2";
            facturaASinReceptor.Cliente = null;

            var ex = Assert.Throws<BusinessException>(() => standIns.Firmar(firmador, facturaASinReceptor));
            Assert.Contains("La Factura A requiere un receptor", ex.Message);
            Assert.Equal(0, firmador.GetCantidadFacturasPendientes());
            Assert.Equal(numerosCAEA, standIns.Sql(NumerosCAEA));
        }

        [Fact]
        public void RechazaUnaAlicuotaDeIVADesconocida()
        {
            var venta = StandIns.Venta(2401);
            venta.Lineas[0].Impuesto = 3;
            var ex = Assert.Throws<BusinessException>(() => standIns.Firmar(firmador, venta));
            Assert.Contains("Tipo de Impuesto 3 no esperado", ex.Message);
        }

        [Fact]
        public void SinFacturanteFirmaPorCAEAYEncola()
        {
            standIns.Firmar(firmador, StandIns.Venta(3001));
            long ultimo = (long)standIns.Sql(UltimoCAEA_FB);
            var offline = standIns.Firmador(SinFacturante);

            var retorno = standIns.Firmar(offline, StandIns.Venta(3002));

            Assert.Equal((int)TipoCFE.BoletaVentaContingencia, retorno.TipoCFE);
            Assert.Equal(EstadoCFE.NoEnviado, retorno.Estado);
            Assert.Equal("0003", retorno.Serie);
            Assert.Equal(ultimo + 1, long.Parse(retorno.Numero));
            Assert.Equal(ultimo + 1, standIns.Sql(UltimoCAEA_FB));
            var qr = Qr(retorno.URL_QR);
            Assert.Equal("A", (string)qr["tipoCodAut"]);
            Assert.Equal(retorno.NumeroAutorizacionCAE, (long)qr["codAut"]);
            Assert.Equal(1, offline.GetCantidadFacturasPendientes());
        }

        [Fact]
        public void SinDatosDeCAEARechazaLaPrimeraFactura()
        {
            var ex = Assert.Throws<BusinessException>(() => standIns.Firmar(standIns.Firmador(SinFacturante), StandIns.Venta(3101)));
            Assert.Contains("Error al firmar por primera vez un CAE", ex.Message);
        }

        [Fact]
        public void CAEAUsaElPeriodoSiguienteYRechazaSinPeriodoVigente()
        {
            standIns.Firmar(firmador, StandIns.Venta(3201));
            var offline = standIns.Firmador(SinFacturante);
            standIns.Sql("UPDATE Facturante_Contingency_Data SET ValidFrom_Current=GETDATE() -30, ValidThru_Current=GETDATE() -20, ValidFrom_Next=GETDATE() -1");
            string siguiente = (string)standIns.Sql("SELECT AuthorizationCode_Next FROM Facturante_Contingency_Data WHERE POSId=3 AND DocumentType=3");

            Assert.Equal(siguiente, standIns.Firmar(offline, StandIns.Venta(3202)).NumeroAutorizacionCAE.ToString());

            standIns.Sql("UPDATE Facturante_Contingency_Data SET ValidThru_Next=GETDATE() -1");
            var ex = Assert.Throws<BusinessException>(() => standIns.Firmar(offline, StandIns.Venta(3203)));
            Assert.Contains("No se encontró Authorization Code para el periodo actual", ex.Message);
        }

        [Fact]
        public void GetCantidadFacturasPendientesCuentaSoloLasNoEnviadas()
        {
            standIns.Sql($"INSERT INTO ENVIO_PENDIENE_FACTURANTE (ID_DOCUMENTO, Estado) VALUES (1, {(int)EstadoCFE.NoEnviado}), (2, {(int)EstadoCFE.NoEnviado}), (3, {(int)EstadoCFE.Creado})");
            Assert.Equal(2, firmador.GetCantidadFacturasPendientes());
        }

        [Fact]
        public void EnviaLasPendientesYLasMarcaEnviadas()
        {
            standIns.Firmar(firmador, StandIns.Venta(4001));
            var pendiente = standIns.Firmar(standIns.Firmador(SinFacturante), StandIns.Venta(4002));
            var mensajes = new List<string>();

            firmador.EnvioFacturasPendientes(mensajes.Add);

            Assert.Contains(mensajes, x => x.EndsWith("Enviando factura ID: 4002"));
            Assert.Contains(mensajes, x => x.EndsWith("ID: 4002 OK."));
            Assert.Equal(0, firmador.GetCantidadFacturasPendientes());
            Assert.Equal((int)EstadoCFE.Creado, standIns.Sql("SELECT Estado FROM CFE_DATA WHERE ID_DOCUMENTO=4002"));

            //una factura que Facturante ya tiene cuenta como enviada
            standIns.Sql($"UPDATE ENVIO_PENDIENE_FACTURANTE SET Estado={(int)EstadoCFE.NoEnviado}; UPDATE CFE_DATA SET Estado={(int)EstadoCFE.NoEnviado}");
            firmador.EnvioFacturasPendientes(mensajes.Add);
            Assert.Contains(mensajes, x => x.EndsWith("ID: 4002 ya existe el se marca como enviado."));
            Assert.Equal(0, firmador.GetCantidadFacturasPendientes());
            Assert.Equal((int)EstadoCFE.Creado, standIns.Sql("SELECT Estado FROM CFE_DATA WHERE ID_DOCUMENTO=4002"));

            //refirmarla no devuelve el número ya enviado
            Assert.NotEqual(pendiente.Numero, standIns.Firmar(standIns.Firmador(SinFacturante), StandIns.Venta(4002)).Numero);
        }

        [Fact]
        public void RefirmarDevuelveElNumeroCAEAYBorrarQuitaDeLaCola()
        {
            standIns.Firmar(firmador, StandIns.Venta(6001));
            var offline = standIns.Firmador(SinFacturante);
            var primera = standIns.Firmar(offline, StandIns.Venta(6002));

            var segunda = standIns.Firmar(offline, StandIns.Venta(6002));
            Assert.Equal(primera.Numero, segunda.Numero);
            Assert.Equal(long.Parse(primera.Numero), standIns.Sql(UltimoCAEA_FB));
            Assert.Equal(1, offline.GetCantidadFacturasPendientes());

            //con otra emitida después, su número no se devuelve
            var otra = standIns.Firmar(offline, StandIns.Venta(6003));
            var tercera = standIns.Firmar(offline, StandIns.Venta(6002));
            Assert.Equal(long.Parse(otra.Numero) + 1, long.Parse(tercera.Numero));
            Assert.Equal(long.Parse(tercera.Numero), standIns.Sql(UltimoCAEA_FB));

            offline.DeleteFactura(6002, true);
            Assert.Equal(1, offline.GetCantidadFacturasPendientes());
        }

        [Theory]
        [InlineData(7, "juan@correo.com", "juan@correo.com")]
        [InlineData(7, "juan,perez@correo..com", "juan.perez@correo.com")]
        [InlineData(7, "ñandu@correo.com", "")]
        [InlineData(7, "juan@correo.com.", "")]
        [InlineData(0, "juan@correo.com", "")]
        public void GetMailClienteLimpiaElCorreo(long idCliente, string email, string esperado)
        {
            standIns.Sql($"INSERT INTO Cliente (ID_Cliente, Email) VALUES (7, '{email}')");
            Assert.Equal(esperado, ((EFacturaFacturante)firmador).GetMailCliente(idCliente));
        }

        [Fact]
        public void ElCorreoDelClienteVaConLaFactura()
        {
            standIns.Sql("INSERT INTO Cliente (ID_Cliente, Email) VALUES (8, 'cliente,ana@correo.com')");
            var venta = StandIns.Venta(7001);
            venta.IDCliente = 8;

            standIns.Firmar(firmador, venta);

            Assert.True(standIns.FacturanteEscribio("E-mail a cliente.ana@correo.com"));
        }
    }
}
