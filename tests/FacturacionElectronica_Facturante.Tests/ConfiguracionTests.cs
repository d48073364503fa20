using IPoint.Commons.Properties;
using PosEjemplo;
using System;
using System.Collections.Generic;
using Xunit;

namespace FacturacionElectronica_Facturante.Tests
{
    public class ConfiguracionTests
    {
        const string ConnectionString = "Server=127.0.0.1,1;Encrypt=false";

        [Fact]
        public void AceptaLaConfiguracionCompletaDelPOS()
        {
            Assert.IsType<EFacturaFacturante>(Program.CrearFirmador(StandIns.Config("http://127.0.0.1:1/"), ConnectionString));
        }

        [Theory]
        [InlineData("CAEPosID", null, "No se pudo obtener el parámetro CAEPosID")]
        [InlineData("CAEAPosID", "x", "No se pudo obtener el parámetro CAEAPosID")]
        [InlineData(ParametrosCodes.FE_USUARIO, " ", "No se pudo obtener el parámetro UserFacturante")]
        [InlineData(ParametrosCodes.FE_TIMEOUT_PING, "0", "El parámetro TimeOutPing debe ser mayor a 0")]
        [InlineData(ParametrosCodes.FE_TIMEOUT_FACTURACION, "-5", "El parámetro TimeOutFacturacion debe ser mayor a 0")]
        [InlineData(ParametrosCodes.FE_RECARGO_FACTURA_COMO_ITEM, "quizás", "No se pudo obtener el parámetro Recargo como Item")]
        [InlineData(ParametrosCodes.FE_CONTRASEÑA, "", "No se pudo obtener el parámetro PassFacturante")]
        [InlineData(ParametrosCodes.FE_PATH_FIRMADOR, "", "No se pudo obtener el parámetro URL_WS")]
        [InlineData(ParametrosCodes.FE_USUARIO, null, "Error general al obtener los parámetros de facturación Electrónica")]
        public void RechazaElParametroFaltanteOInvalidoConSuMensaje(string clave, string valor, string mensaje)
        {
            var config = StandIns.Config("http://127.0.0.1:1/");
            if (valor == null) config.Remove(clave); else config[clave] = valor;
            var ex = Assert.ThrowsAny<Exception>(() => Program.CrearFirmador(config, ConnectionString));
            Assert.StartsWith(mensaje, ex.Message);
        }

        [Fact]
        public void LasAlertasRespondenPorElCallback()
        {
            var firmador = Program.CrearFirmador(StandIns.Config("http://127.0.0.1:1/"), ConnectionString);
            var mensajes = new List<string>();
            firmador.MostrarAlertaCAEs(mensajes.Add);
            firmador.MostrarAlertaCertificados(mensajes.Add);
            Assert.Equal(new[] { "Ninguno de sus CAEs requieren atención", "Ninguno de sus certificados electronicos requieren atención" }, mensajes);
        }
    }
}
