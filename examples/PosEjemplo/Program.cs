/*
 * Command-line host that builds a signer from the app configuration and runs one command chosen by
 * the first argument. Main reads the "iPoint" connection string and passes the app settings to
 * CrearFirmador, which keeps only the known parameter keys and parses the POS ids. It then signs
 * an invoice, sends pending invoices, counts them, deletes one or prints alerts. Signing goes
 * through Firmar, which writes a Documento row before calling the signer and upserts the returned
 * state into CFE_DATA afterwards. Each of those statements runs on its own connection through
 * Ejecutar. Any exception ends in the catch, which prints the message to stderr and returns exit
 * code 1.
 */
using FacturacionElectronica_Facturante;
using IPoint.Commons.Interfaces;
using IPoint.Commons.Properties;
using IPoint.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace PosEjemplo
{
    //Ejemplo de host: hace la parte del POS (configuración, crear el firmador, llamarlo y registrar sus propias filas)
    public class Program
    {
        /// <summary>
        /// Only these keys are copied from the app settings into the signer's parameters;
        /// CrearFirmador ignores every other setting.
        /// </summary>
        static readonly string[] Parametros = { ParametrosCodes.FE_PATH_FIRMADOR, ParametrosCodes.FE_USUARIO, ParametrosCodes.FE_CONTRASEÑA, ParametrosCodes.FE_TIMEOUT_PING,
            ParametrosCodes.FE_TIMEOUT_FACTURACION, ParametrosCodes.FE_RECARGO_FACTURA_COMO_ITEM, ParametrosCodes.FE_IPS_PING };

        static int Main(string[] args)
        {
            try
            {
                // If the "iPoint" entry is missing, the indexer yields null and reading
                // ConnectionString throws, which the catch turns into exit code 1.
                string connectionString = ConfigurationManager.ConnectionStrings["iPoint"].ConnectionString;
                // The signer is built before the command is checked, so even a usage error needs a
                // working configuration.
                IFirmadorElectronico firmador = CrearFirmador(ConfigurationManager.AppSettings, connectionString);
                // With no arguments FirstOrDefault gives null, which falls to the default branch
                // and its usage message.
                switch (args.FirstOrDefault())
                {
                    case "firmar":
                        // args[1] is the path of the invoice JSON; a missing argument throws
                        // IndexOutOfRangeException, which is caught below.
                        var retorno = Firmar(firmador, connectionString, JsonConvert.DeserializeObject<FacturaSelectionData>(File.ReadAllText(args[1])));
                        Console.WriteLine($"TipoCFE: {retorno.TipoCFE}\nSerie: {retorno.Serie}\nNumero: {retorno.Numero}\nCAE: {retorno.NumeroAutorizacionCAE}");
                        Console.WriteLine($"Vencimiento: {retorno.Vencimiento_CAE:dd/MM/yyyy}\nQR: {retorno.URL_QR}\nEstado: {retorno.Estado}");
                        break;
                    case "enviar":
                        firmador.EnvioFacturasPendientes(Console.WriteLine);
                        break;
                    case "pendientes":
                        Console.WriteLine(firmador.GetCantidadFacturasPendientes());
                        break;
                    case "borrar":
                        // long.Parse throws on a non-numeric id, and true is passed as
                        // controlarFacturaNoFirmada.
                        firmador.DeleteFactura(long.Parse(args[1]), true);
                        break;
                    case "alertas":
                        // The returned list is discarded; both alerts write through
                        // Console.WriteLine, CAEs first, then certificates.
                        firmador.MostrarAlertaCAEs(Console.WriteLine);
                        firmador.MostrarAlertaCertificados(Console.WriteLine);
                        break;
                    default:
                        throw new ArgumentException("Uso: PosEjemplo firmar <factura.json> | enviar | pendientes | borrar <id> | alertas");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        public static IFirmadorElectronico CrearFirmador(NameValueCollection config, string connectionString)
        {
            // For example, if the settings hold only FE_USUARIO and FE_TIMEOUT_PING, the
            // dictionary has those two entries, with their string values boxed as object.
            var parametros = Parametros.Where(x => config[x] != null).ToDictionary(x => x, x => (object)config[x]);
            // Missing or non-numeric ids become null, and IDSucursal falls back to 0.
            var pos = new POS { CAEPosID = Entero(config["CAEPosID"]), CAEAPosID = Entero(config["CAEAPosID"]), IDSucursal = Entero(config["IDSucursal"]) ?? 0 };
            return new EFacturaFacturante(parametros, connectionString, pos);
        }

        static int? Entero(string valor)
        {
            // "12" gives 12, while null, "" or "abc" give null because TryParse returns false.
            return int.TryParse(valor, out int numero) ? numero : (int?)null;
        }

        //el POS registra el documento antes de firmarlo y guarda el estado del CFE que le devuelve el firmador
        public static RetornoFirmaFactura Firmar(IFirmadorElectronico firmador, string connectionString, FacturaSelectionData factura)
        {
            // The row is inserted only when the id is absent, so a retry doesn't duplicate it;
            // @valor carries the branch id and @fecha the current local time.
            Ejecutar(connectionString, "IF NOT EXISTS(SELECT 1 FROM Documento WHERE ID_Documento=@id) INSERT INTO Documento (ID_Documento,ID_Sucursal_Emision,Fecha_Documento) VALUES (@id,@valor,@fecha)",
                factura.ID, factura.IDSucursal);
            // If signing throws, the Documento row stays and CFE_DATA is not written.
            var retorno = firmador.FirmarFactura(factura);
            // The state is stored as its integer value; signing the same id again updates the
            // existing row instead of inserting.
            Ejecutar(connectionString, "IF NOT EXISTS(SELECT 1 FROM CFE_DATA WHERE ID_DOCUMENTO=@id) INSERT INTO CFE_DATA (ID_DOCUMENTO,Estado) VALUES (@id,@valor) else UPDATE CFE_DATA SET Estado=@valor WHERE ID_DOCUMENTO=@id",
                factura.ID, (int)retorno.Estado);
            return retorno;
        }

        static void Ejecutar(string connectionString, string query, long id, object valor)
        {
            using (SqlConnection sqlCon = new SqlConnection(connectionString))
            using (SqlCommand sqlCmd = new SqlCommand(query, sqlCon))
            {
                // All three parameters are always added, although the CFE_DATA statement doesn't
                // reference @fecha.
                sqlCmd.Parameters.AddWithValue("@id", id);
                sqlCmd.Parameters.AddWithValue("@valor", valor);
                sqlCmd.Parameters.AddWithValue("@fecha", DateTime.Now);
                // The connection opens only after the parameters are set; both using blocks
                // dispose it even when ExecuteNonQuery throws.
                sqlCon.Open();
                sqlCmd.ExecuteNonQuery();
            }
        }
    }
}
