/*
 * Starts two helper processes, SqlServer and Facturante, on free loopback ports and waits until
 * each accepts TCP connections before exposing a connection string and URL for tests. Through the
 * xUnit collection "StandIns", tests share one instance: construction starts everything, and
 * Dispose kills both processes and deletes the temporary database file. Facturante's standard
 * output is collected in a locked buffer so FacturanteEscribio can poll it. Other helpers build
 * the example configuration and sale from files under the repository root and pass them to
 * Program.
 */
using IPoint.Commons.Interfaces;
using IPoint.Commons.Properties;
using IPoint.Entities;
using Newtonsoft.Json;
using PosEjemplo;
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace FacturacionElectronica_Facturante.Tests
{
    //Arranca los stand-ins de SQL Server y de Facturante en puertos libres, con una base nueva
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Resolved once by walking up from the test binary folder until a directory containing
        /// IPoint.sln is found; every path below depends on it.
        /// </summary>
        public static readonly string Raiz = BuscarRaiz(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string ConnectionString;
        public readonly string UrlFacturante;
        /// <summary>
        /// A new GUID-named file per fixture instance, so each run starts with an empty database.
        /// </summary>
        readonly string baseDeDatos = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        readonly StringBuilder salidaFacturante = new StringBuilder();
        readonly Process sqlServer, facturante;

        public StandIns()
        {
            int puertoSql = PuertoLibre(), puertoFacturante = PuertoLibre();
            sqlServer = Iniciar("SqlServer", $"{puertoSql} \"{baseDeDatos}\" \"{Path.Combine(Raiz, "src/APIDePagos/FacturacionElectronica_Facturante/Schema.sql")}\"");
            facturante = Iniciar("Facturante", $"{puertoFacturante} ipoint secreto 30-71234567-8 3");
            // The handler is attached before BeginOutputReadLine so no early line is missed; the
            // lock is needed because lines arrive on another thread while FacturanteEscribio
            // reads.
            facturante.OutputDataReceived += (s, e) => { lock (salidaFacturante) salidaFacturante.AppendLine(e.Data); };
            facturante.BeginOutputReadLine();
            // Both waits finish before the connection string and URL are assigned.
            Esperar(puertoSql);
            Esperar(puertoFacturante);
            ConnectionString = $"Server=127.0.0.1,{puertoSql};Database=iPoint;User ID=sa;Password=ipoint;Encrypt=false";
            UrlFacturante = $"http://127.0.0.1:{puertoFacturante}/";
        }

        static string BuscarRaiz(string carpeta)
        {
            // TrimEnd('/') keeps a trailing slash from making GetDirectoryName return the same
            // folder, e.g. "/r/tests/X/bin/Debug/net10.0/" becomes "/r/tests/X/bin/Debug/net10.0",
            // whose parent is "/r/tests/X/bin/Debug".
            return File.Exists(Path.Combine(carpeta, "IPoint.sln")) ? carpeta : BuscarRaiz(Path.GetDirectoryName(carpeta.TrimEnd('/')));
        }

        static Process Iniciar(string nombre, string argumentos)
        {
            // The parent of the output folder is the build configuration, e.g. bin/Debug/net10.0
            // gives "Debug", so the dll from the same configuration is started.
            string configuracion = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            string dll = Path.Combine(Raiz, "stubs", nombre, "bin", configuracion, "net10.0", nombre + ".dll");
            // RedirectStandardOutput requires UseShellExecute to be false.
            return Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {argumentos}") { UseShellExecute = false, RedirectStandardOutput = true });
        }

        static int PuertoLibre()
        {
            // Port 0 lets the operating system pick an unused port, which is read back and
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int puerto = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return puerto;
        }

        static void Esperar(int puerto)
        {
            // Retries a connection every 200 ms for up to 30000 ms, failing the test with the port
            // number if none succeeds.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try { using (new TcpClient("127.0.0.1", puerto)) return true; }
                catch (SocketException) { Thread.Sleep(200); return false; }
            }, 30000), $"El stand-in del puerto {puerto} no arrancó");
        }

        //la configuración del ejemplo (App.config), con la URL de Facturante dada
        public static NameValueCollection Config(string urlFacturante)
        {
            var config = new NameValueCollection();
            foreach (var add in XDocument.Load(Path.Combine(Raiz, "examples/PosEjemplo/App.config")).Root.Element("appSettings").Elements("add"))
                config[(string)add.Attribute("key")] = (string)add.Attribute("value");
            // Overrides FE_PATH_FIRMADOR from App.config with the given URL.
            config[ParametrosCodes.FE_PATH_FIRMADOR] = urlFacturante;
            return config;
        }

        public IFirmadorElectronico Firmador(string urlFacturante = null)
        {
            // With no argument the fixture's own Facturante URL is used; a test can pass another
            // address instead.
            return Program.CrearFirmador(Config(urlFacturante ?? UrlFacturante), ConnectionString);
        }

        //la venta de ejemplo con otro ID
        public static FacturaSelectionData Venta(long id)
        {
            var venta = JsonConvert.DeserializeObject<FacturaSelectionData>(File.ReadAllText(Path.Combine(Raiz, "examples/PosEjemplo/factura.json")));
            venta.ID = id;
            return venta;
        }

        public RetornoFirmaFactura Firmar(IFirmadorElectronico firmador, FacturaSelectionData venta)
        {
            return Program.Firmar(firmador, ConnectionString, venta);
        }

        public object Sql(string query)
        {
            using (var sqlCon = new SqlConnection(ConnectionString))
            {
                sqlCon.Open();
                // Returns only the first column of the first row.
                return new SqlCommand(query, sqlCon).ExecuteScalar();
            }
        }

        public bool FacturanteEscribio(string texto)
        {
            // Polls for up to 5000 ms and returns false if the text never appears.
            return SpinWait.SpinUntil(() => { lock (salidaFacturante) return salidaFacturante.ToString().Contains(texto); }, 5000);
        }

        public void Dispose()
        {
            sqlServer.Kill();
            facturante.Kill();
            File.Delete(baseDeDatos);
        }
    }

    /// <summary>
    /// Tests marked with collection "StandIns" share a single StandIns, created before the first
    /// and disposed after the last.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
