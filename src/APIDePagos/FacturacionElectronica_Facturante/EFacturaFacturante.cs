/*
 * Signs sales invoices and credit notes through a remote electronic-invoicing REST API. When that
 * API cannot be reached, it issues them locally under a pre-authorized contingency (CAEA) number
 * and queues them for later sending. FirmarFactura drives the flow: it clears any earlier queued
 * copy of the document, loads the stored contingency counters, gets a bearer token, sends a few
 * queued documents, then builds the request with CreateRequestFirma and posts it. On a network
 * failure it falls back to CreateAndSaveDocumentCAEA. State lives in two SQL Server tables:
 * ENVIO_PENDIENE_FACTURANTE holds queued request JSON per document, and
 * Facturante_Contingency_Data holds contingency counters and authorization periods per POS and
 * document kind.
 */
using IPoint.Commons.Exceptions;
using IPoint.Commons.Interfaces;
using IPoint.Commons.Properties;
using IPoint.Commons.Utils;
using IPoint.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Text;
using static IPoint.Entities.FacturaSelectionData;

namespace FacturacionElectronica_Facturante
{
    /// <summary>
    /// Implements IFirmadorElectronico. The fields below hold configuration read once by the
    /// constructor, plus contingency state that InitDataCAEA refills at the start of every
    /// FirmarFactura call.
    /// </summary>
    public class EFacturaFacturante : IFirmadorElectronico
    {
        /// <summary>
        /// POS number for online (CAE) signing, kept as text and parsed with int.Parse wherever an
        /// int is needed. It becomes the header pos of every request that CreateRequestFirma
        /// builds.
        /// </summary>
        private string POS_CAE { get; set; }
        /// <summary>
        /// POS number for contingency documents. It replaces the request pos in
        /// CreateAndSaveDocumentCAEA and is the POSId key of every Facturante_Contingency_Data
        /// query.
        /// </summary>
        private string POS_CAEA { get; set; }
        private string ConnectionString { get; set; }
        private string URL_WS { get; set; }
        /// <summary>
        /// Milliseconds passed to Ping.Send for each connectivity probe in getTokenFacturante. The
        /// constructor rejects values of 0 or less.
        /// </summary>
        private int TimeOutPing { get; set; }
        /// <summary>
        /// HttpWebRequest.Timeout in milliseconds for the main signing POST only. The token request
        /// uses a fixed 5 s, and resends use 5 s or 60 s.
        /// </summary>
        private int TimeOutFacturacion { get; set; }
        /// <summary>
        /// Hosts probed before a token is requested. Only the first and last entries are used.
        /// </summary>
        private string[] IPsPing { get; set; }
        private string User { get; set; }
        private string Password { get; set; }
        /// <summary>
        /// documentTypeCAEA and generalDocumentType are computed from the current invoice by
        /// InitDataCAEA. CreateAndSaveDocumentCAEA reads them back to pick the contingency row, the
        /// full-number format and the QR document code.
        /// </summary>
        int documentTypeCAEA { get; set; }
        int generalDocumentType { get; set; }

        /// <summary>
        /// When true, a surcharge is sent as a separate line item instead of a header modification.
        /// See the Recargo block in CreateRequestFirma.
        /// </summary>
        bool recargoComoItemParam { get; set; }

        /// <summary>
        /// Every stored contingency counter for POS_CAEA, loaded by InitDataCAEA. It is sent as
        /// contingencyDetail in each request. When it is empty, the contingency fallback refuses to
        /// run.
        /// </summary>
        List<ContingencyDetail> lstLastCAEA { get; set; }

        /// <summary>
        /// The entry in lstLastCAEA that matches the current invoice's document kind, or null.
        /// CreateAndSaveDocumentCAEA throws without it and passes it to IncrementNumberCAEA.
        /// </summary>
        ContingencyDetail lastNumberCAEA { get; set; }

        /// <summary>
        /// Supplies IDSucursal, the branch filter used by GetDocumentosPendientesASincronizar.
        /// </summary>
        POS posiPoint { get; set; }

        /// <summary>
        /// Reads and validates every setting up front, so later methods can rely on them.
        /// BusinessExceptions pass through. Other failures, such as a missing dictionary key (the
        /// indexer throws KeyNotFoundException) or a timeout that cannot be converted, are wrapped
        /// in ErrorDeProgramacionException with the original message appended.
        /// </summary>
        public EFacturaFacturante(Dictionary<string, object> parametros, string connectionString, POS pos)
        {
            try
            {
                ConnectionString = connectionString;
                posiPoint= pos;
                
                // Requires both a value and a non-blank string form. The nullable int is stored as
                // its decimal text and parsed back with int.Parse where needed.
                if (!pos.CAEPosID.HasValue || StringUtils.IsNullOrWhiteSpace(pos.CAEPosID.ToString()))
                    throw new BusinessException("No se pudo obtener el parámetro CAEPosID");
                POS_CAE = pos.CAEPosID.ToString();

                if (!pos.CAEAPosID.HasValue || StringUtils.IsNullOrWhiteSpace(pos.CAEAPosID.ToString()))
                    throw new BusinessException("No se pudo obtener el parámetro CAEAPosID");
                POS_CAEA = pos.CAEAPosID.ToString();


                User = (string)parametros[ParametrosCodes.FE_USUARIO];
                if (StringUtils.IsNullOrWhiteSpace(User))
                    throw new BusinessException("No se pudo obtener el parámetro UserFacturante");

                // Convert.ToInt32 accepts a number or a numeric string. A result of 0 or below is
                // rejected, so a probe never runs with a zero timeout.
                TimeOutPing = Convert.ToInt32(parametros[ParametrosCodes.FE_TIMEOUT_PING]);
                if (!(TimeOutPing > 0))
                    throw new BusinessException("El parámetro TimeOutPing debe ser mayor a 0");

                TimeOutFacturacion = Convert.ToInt32(parametros[ParametrosCodes.FE_TIMEOUT_FACTURACION]);
                if (!(TimeOutFacturacion > 0))
                    throw new BusinessException("El parámetro TimeOutFacturacion debe ser mayor a 0");


                // A value that Convert.ToBoolean cannot read gets its own BusinessException
                // instead of the generic wrapper at the end.
                try
                {
                    recargoComoItemParam = Convert.ToBoolean(parametros[ParametrosCodes.FE_RECARGO_FACTURA_COMO_ITEM]);
                }
                catch (Exception)
                {
                    throw new BusinessException("No se pudo obtener el parámetro Recargo como Item ");
                }

                Password = (string)parametros[ParametrosCodes.FE_CONTRASEÑA];
                if (StringUtils.IsNullOrWhiteSpace(Password))
                    throw new BusinessException("No se pudo obtener el parámetro PassFacturante");

                URL_WS = (string)parametros[ParametrosCodes.FE_PATH_FIRMADOR];
                if (StringUtils.IsNullOrWhiteSpace(URL_WS))
                    throw new BusinessException("No se pudo obtener el parámetro URL_WS. Debe tener el formato ej: http://synctest.facturante.com/");
                // Guarantees a trailing slash, because endpoint names are appended directly. For
                // example, a base ending in "api" becomes "api/", and the token call then targets
                // "api/Token/".
                if (!URL_WS.EndsWith("/")) URL_WS += "/";

                // The key is optional. Without it, a built-in pair of addresses is used. The value
                // is split on commas, and the entries are not trimmed.
                IPsPing = (parametros.ContainsKey(ParametrosCodes.FE_IPS_PING) ? (string)parametros[ParametrosCodes.FE_IPS_PING] : "8.8.8.8,1.1.1.1").Split(',');

                
            }
            catch (BusinessException x)
            {
                throw x;
            }
            catch (Exception ex)
            {
                throw new ErrorDeProgramacionException("Error general al obtener los parámetros de facturación Electrónica: " + ex.Message);
            }

        }



        /// <summary>
        /// Only removes the queued row for the document. Unlike CheckAndDeleteFacturaPendiente, it
        /// does not give back a contingency number. Any exception is rethrown.
        /// </summary>
        public void DeleteFactura(long idDocumento, bool controlarFacturaNoFirmada)
        {
            try
            {
                       
                //tratar de borrar la factura de nuestra tabla de pendientes
                DeleteFacturaPendienteEnvio(idDocumento);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Pending-date tracking is not kept by this signer, so it always returns null.
        /// </summary>
        public DateTime? GetMinFechaComprobanteEFacturaSinSincro()
        {
            return null;
        }

        public void SolicitarCAES(List<Tuple<int, int>> LstTipoCFE, string ruc, Action<string> ReplicationStatusCallBack = null)
        {
            //no se debe usar, se dejo aca por ser un metodo de la interfaz IFirmadorElectronico
        }


        /// <summary>
        /// Returns true only when a row was actually deleted. CheckAndDeleteFacturaPendiente relies
        /// on this to decide whether a number must be given back. Each call opens its own
        /// connection.
        /// </summary>
        private bool DeleteFacturaPendienteEnvio(long IDDocumento)
        {
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                string query = @"DELETE FROM dbo.ENVIO_PENDIENE_FACTURANTE  WHERE ID_DOCUMENTO= @idDocument";
                using (SqlCommand sqlCmd = new SqlCommand(query, sqlCon))
                {

                    sqlCmd.Parameters.AddWithValue("@idDocument", IDDocumento);

                    sqlCon.Open();
                    int r = sqlCmd.ExecuteNonQuery();
                    return r != 0;
                }
            }
        }

        /// <summary>
        /// Gives back the contingency number reserved by a queued, unsent copy of this document
        /// before it is signed again. The number must be read before the row is deleted. Example:
        /// the queued row holds 183 and the stored counter is 183, so the counter drops to 182. If
        /// another invoice has since taken 184, DecrementNumberCAEA matches nothing and the counter
        /// stays.
        /// </summary>
        private void CheckAndDeleteFacturaPendiente(FacturaSelectionData factura)
        {
            //chequear de borrar la factura si existe en nuestra tabla y devolver el número, si no se envió y es el último tomado
            int? numeroCAEA = GetNumeroCAEAPendiente(factura.ID);
            // Both conditions matter. A row in a state other than NoEnviado is still deleted, but
            // GetNumeroCAEAPendiente returned null for it, so no number is given back.
            if (DeleteFacturaPendienteEnvio(factura.ID) && numeroCAEA.HasValue)
                DecrementNumberCAEA(GetDocumentType(factura), GetDocumentGeneralType(factura), int.Parse(POS_CAEA), numeroCAEA.Value);

           
        }

        /// <summary>
        /// Signs one invoice and maps the API reply, or the synthetic contingency reply, into
        /// RetornoFirmaFactura. The cast means documento must be a FacturaSelectionData. A
        /// BusinessException passes unchanged. Any other failure becomes a BusinessException that
        /// carries the document ID and the inner exception.
        /// </summary>
        public RetornoFirmaFactura FirmarFactura(IDocumentoSelectionData documento) 
        {
            try
            {
                
                FacturaSelectionData factura = (FacturaSelectionData)documento;
                ResponseFirmaDocuments response = null;
                
                //Primero chequear de borrar la factura si existe en nuestra tabla
                CheckAndDeleteFacturaPendiente(factura);

                // Must run after the clean-up above, so the counters reflect any number just given
                // back. It must also run before CreateRequestFirma, which copies lstLastCAEA into
                // the request.
                InitDataCAEA(factura);
                
                LogHelper.LogFacturacionMessage("Facturante: Iniciando obtención de TOKEN");
                //1. Obtener el Token
                var tokenResponse = getTokenFacturante(factura.ID);
                // An empty or null token means no connectivity or an HTTP failure other than 400.
                // A 400 reply makes getTokenFacturante throw instead of returning.
                var token = tokenResponse.token;
                if (!string.IsNullOrEmpty(token))
                {
                    LogHelper.LogFacturacionMessage("Facturante: Token Obtenido OK");

                    // Queued documents of this branch, at most five, are sent first with the same
                    // token. Their failures only go to a null callback and are never thrown, so
                    // they cannot stop this signing.
                    LogHelper.LogFacturacionMessage("Facturante: Iniciando Sincronización de CAEAs pendientes de Envío");
                    //Primero Sincronizo las que tenga pendientes y están tomando un número y despues firmo esta nueva factura
                    EnvioFacturasPendientesInternal(null, token, false);
                    LogHelper.LogFacturacionMessage("Facturante: Envío de Facturas Pendientes Finalizado");

                    // Online signing. On a web failure other than 400, it switches to contingency
                    // itself, so the reply may already describe a CAEA document.
                    response = FirmarFacturaFacturante(token, factura);
                }
                else
                {
                    LogHelper.LogFacturacionMessage("Facturante: ERROR AL OBTENER TOKEN");
                    // Without a token, the request is built here and goes straight to contingency.
                    // The E1 prefix in the stored reason separates this path from the E2
                    // network-failure path inside FirmarFacturaFacturante.
                    RequestFirma req = CreateRequestFirma(factura, false,recargoComoItemParam);

                    response = CreateAndSaveDocumentCAEA(new List<RequestFirma>() { req }, factura, "E1 - Error al obtener el Token: " + tokenResponse.message);
                }



                // An empty document list is treated as a failed signing and reported with the
                // invoice ID.
                if (StringUtils.IsEmpty(response.documents)) throw new BusinessException(StringUtils.FormatString("Error al firmar el documento ID:{0}. La API retorno vacío", factura.ID), IPoint.Commons.Exceptions.ExceptionType.ERROR_FACTURACION);


                int tipoCFE = 0;
                // Only the first returned document is read. "CAEA" is tested before "CAE" because
                // any text containing CAEA also contains CAE. Any other text leaves mode
                // unchanged, no branch below matches, and tipoCFE stays 0.
                string mode = response.documents.First().fiscalData.fiscalAuthorizationMode;
                int documentType = GetDocumentType(factura);
                int documentGeneralType = GetDocumentGeneralType(factura);
                //es CAE o CAEA


                if (mode.Contains("CAEA"))
                    mode = "CAEA";
                else if (mode.Contains("CAE"))
                    mode = "CAE";

                // Each of the eight combinations of mode, document type (standard or ballot) and
                // general type (basic or devolution) selects one TipoCFE. For example, a CAEA
                // devolution for a ballot document gives NCreditoBoletaContingencia.
                if (mode.Equals("CAE") && documentType == (int)IPoint.Commons.Utils.DocumentType.StandardDocument && documentGeneralType == (int)GeneralDocumentType.BasicalDocument)
                    tipoCFE = (int)TipoCFE.eFactura;
                else if (mode.Equals("CAE") && documentType == (int)IPoint.Commons.Utils.DocumentType.StandardDocument && documentGeneralType == (int)GeneralDocumentType.DevolutionDocument)
                    tipoCFE = (int)TipoCFE.eNotaCredito;
                else if (mode.Equals("CAE") && documentType == (int)IPoint.Commons.Utils.DocumentType.BallotDocument && documentGeneralType == (int)GeneralDocumentType.BasicalDocument)
                    tipoCFE = (int)TipoCFE.BoletaVenta;
                else if (mode.Equals("CAE") && documentType == (int)IPoint.Commons.Utils.DocumentType.BallotDocument && documentGeneralType == (int)GeneralDocumentType.DevolutionDocument)
                    tipoCFE = (int)TipoCFE.NCreditoBoleta;
                else if (mode.Equals("CAEA") && documentType == (int)IPoint.Commons.Utils.DocumentType.StandardDocument && documentGeneralType == (int)GeneralDocumentType.BasicalDocument)
                    tipoCFE = (int)TipoCFE.eFacturaContingencia;
                else if (mode.Equals("CAEA") && documentType == (int)IPoint.Commons.Utils.DocumentType.StandardDocument && documentGeneralType == (int)GeneralDocumentType.DevolutionDocument)
                    tipoCFE = (int)TipoCFE.eNotaCreditoContingencia;
                else if (mode.Equals("CAEA") && documentType == (int)IPoint.Commons.Utils.DocumentType.BallotDocument && documentGeneralType == (int)GeneralDocumentType.BasicalDocument)
                    tipoCFE = (int)TipoCFE.BoletaVentaContingencia;
                else if (mode.Equals("CAEA") && documentType == (int)IPoint.Commons.Utils.DocumentType.BallotDocument && documentGeneralType == (int)GeneralDocumentType.DevolutionDocument)
                    tipoCFE = (int)TipoCFE.NCreditoBoletaContingencia;


                RetornoFirmaFactura retorno = new RetornoFirmaFactura();
                // Serie and Numero are split out of fiscalData.fullNumber by the FiscalData
                // getters.
                retorno.Serie = response.documents.First().fiscalData.Serie;
                retorno.Numero = response.documents.First().fiscalData.Numero;
                retorno.CodSeguridad = response.documents.First().fiscalData.nationalAuthorizationCode;
                retorno.URL_QR = response.documents.First().accessData.fiscalQrUrl;
                // The range fields are zeroed because numbers come from the API or the stored
                // counter, not from a local CAE range.
                retorno.Fin_CAE = 0;
                retorno.Inicio_CAE = 0;
                retorno.XML_GENERADO = null;
                // long.Parse needs an all-digit authorization code. A non-numeric code ends in the
                // generic catch and is reported as a failed signing.
                retorno.NumeroAutorizacionCAE = long.Parse(response.documents.First().fiscalData.nationalAuthorizationCode);
                retorno.Hora_Firmado = DateTime.Now;
                // DateTime.Parse uses the current culture. The contingency path formats this value
                // as dd/MM/yyyy, so the machine culture must read that order.
                retorno.Vencimiento_CAE = DateTime.Parse(response.documents.First().fiscalData.nationalAuthorizationCodeExpires);
                retorno.TipoCFE = tipoCFE;
                // Any non-null pendienteEnvio (1 on the contingency path) marks the document as
                // not yet sent. Otherwise the API state id is converted, and an unknown id throws.
                retorno.Estado = response.pendienteEnvio != null ? EstadoCFE.NoEnviado : ConvertToIPointEstado( response.documents.First().state.id);
                
                return retorno;
            }
            catch (BusinessException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new BusinessException(StringUtils.FormatString("No se pudo firmar el documento {0} - {1}", documento.ID, ex.Message), ex, IPoint.Commons.Exceptions.ExceptionType.ERROR);
            }
        }

        /// <summary>
        /// Caches this invoice's document kind and all POS_CAEA counters on the instance for the
        /// rest of the FirmarFactura call. lastNumberCAEA ends up null when no rows exist or when
        /// none matches this kind. The contingency fallback then throws.
        /// </summary>
        private void InitDataCAEA(FacturaSelectionData factura)
        {
            documentTypeCAEA = GetDocumentType(factura);
            generalDocumentType = GetDocumentGeneralType(factura);
            lstLastCAEA = GetLastNumberCAEA(int.Parse(POS_CAEA));
            lastNumberCAEA = StringUtils.IsEmpty(lstLastCAEA) ? null : lstLastCAEA.Where(x => x.documentType == documentTypeCAEA &&  x.generalDocumentType == generalDocumentType).FirstOrDefault();
        }

        /// <summary>
        /// Returns true only for an IPStatus.Success reply within timeout milliseconds. A
        /// PingException yields false. Other exceptions, such as an invalid argument, still
        /// propagate. The Ping is disposed in every case.
        /// </summary>
        public static bool PingHost(string nameOrAddress, int timeout)
        {
            bool pingable = false;
            Ping pinger = null;

            try
            {
                pinger = new Ping();
                PingReply reply = pinger.Send(nameOrAddress, timeout);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                // Discard PingExceptions and return false;
            }
            finally
            {
                if (pinger != null)
                {
                    pinger.Dispose();
                }
            }

            return pingable;
        }

        /// <summary>
        /// Returns a ResponseToken whose token is empty on failure and whose message gives the
        /// reason. Callers branch on the empty token. Only a 400 reply, or an exception that is not
        /// a WebException, escapes as an exception.
        /// </summary>
        public ResponseToken getTokenFacturante(long? idFactura)
        {

            //miro que exista la web primero antes de empezar porque el timeout del http es muy largo
            //Verificar internet con 2 IPs diferentes, si no responden ninguna es que no hay internet

            string ipToca1 = IPsPing.First();
            // With a single configured address, First and Last are the same host, so it is probed
            // twice.
            string ipToca2 = IPsPing.Last();

            // The second host is tried only when the first fails. Connectivity counts as present
            // if either one answers.
            if (!PingHost(ipToca1, TimeOutPing))
            {
                if (!PingHost(ipToca2, TimeOutPing))
                {
                    return new ResponseToken
                    {
                        token = "",
                        message = $"Ping falló. Timeout: {TimeOutPing} ms. ID Factura: {idFactura}"
                    };
                }
            }

            LogHelper.LogFacturacionMessage("Chequeo Conexión Internet OK");

            // CountryId is fixed at 1 for every token request. Username and Password come from the
            // constructor settings.
            AuthFacturante auth = new AuthFacturante()
            {
                Username = User,
                Password = Password,
                CountryId = 1
            };

            try
            {
                
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(StringUtils.FormatString("{0}Token/", URL_WS));
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";
                // Fixed 5-second timeout, independent of TimeOutFacturacion.
                httpWebRequest.Timeout = 5000;


                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(auth);
                    streamWriter.Write(json);
                }

                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                string result;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }
                // Expects the body to nest the token under response.token. A missing token key
                // gives null, which callers treat as empty. A missing response object throws and
                // is rethrown by the last catch.
                return new ResponseToken
                {
                    token = (string)JObject.Parse(result)["response"]["token"],
                    message = "OK"
                };
            }
            catch (WebException ex)
            {
                // GetErrorExceptionWeb throws for HTTP 400, so only other web failures come back
                // here as an empty token with a message.
                return new ResponseToken
                {
                    token = "",
                    message = GetErrorExceptionWeb(ex, idFactura)
                };
            }
            catch (Exception ex2)
            {
                LogHelper.LogFacturacionMessage("Facturante: ERROR GENERAL EX: " + ex2.Message);
                throw;
            }

        }



        /// <summary>
        /// Numbering is not done locally, so this always returns null.
        /// ImplementsGetSiguienteNumeroCFE reports false accordingly.
        /// </summary>
        public RetornoPrintFactura GetSiguienteNumeroCFE(IFactura factura)
        {
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                return null;
            }
        }

        /// <summary>
        /// Resends queued contingency requests and marks each accepted one as created. With a null
        /// token, it first gets one and returns after reporting if that fails.
        /// ReplicationStatusCallBack may be null and is then skipped everywhere.
        /// includeOtherSucursales chooses between the quick pass run inside FirmarFactura (false)
        /// and the full background pass (true).
        /// </summary>
        private void EnvioFacturasPendientesInternal(Action<String> ReplicationStatusCallBack, string token, bool includeOtherSucursales)
        {
            

            if (StringUtils.IsNullOrEmpty(token))
            {
                //1. Obtener el Token

                if (ReplicationStatusCallBack != null) ReplicationStatusCallBack.Invoke($"{DateTime.Now:dd/MM/yyyy} - Obteniendo Token");

                var tokenResponse = getTokenFacturante(null);
                token = tokenResponse.token;
                if (StringUtils.IsNullOrWhiteSpace(token))
                {
                    if (ReplicationStatusCallBack != null) ReplicationStatusCallBack.Invoke($"{DateTime.Now:dd/MM/yyyy} - Error al obtener el Token. {tokenResponse.message}");
                    return;
                }
                else
                {
                    if (ReplicationStatusCallBack != null) ReplicationStatusCallBack.Invoke($"{DateTime.Now:dd/MM/yyyy} - Token obtenido OK");
                }
                //2.Enviar los CFEs que estan en la tabla ENVIO_PENDIENE_FACTURANTE
            }

            LogHelper.LogFacturacionMessage("Facturante: Obteniendo GetDocumentosPendientesASincronizar");
            // Only rows still in NoEnviado state are returned, so rows already marked created are
            // not sent again.
            List<ENVIO_PENDIENE_FACTURANTE> docsASincro = GetDocumentosPendientesASincronizar(includeOtherSucursales);

            LogHelper.LogFacturacionMessage( $"Facturante: Obtenidas {docsASincro.Count()} facturas a sincronizar");

            // The quick pass sends only the first five rows returned, to keep the current signing
            // short. The full pass sends every row.
            if (!includeOtherSucursales && docsASincro.Count > 5)
            {
                LogHelper.LogFacturacionMessage("Facturante: Se enviarán solo 5 facturas para optimizar los tiempos de la firma actual");
                docsASincro = docsASincro.Take(5).ToList();
            }

            // Per-document HTTP timeout: 60 s in the full pass, 5 s in the quick pass.
            int timeOut = includeOtherSucursales ? 60000 : 5000;

            foreach(var documento in docsASincro)
            {
                
                try
                {
                    if (ReplicationStatusCallBack != null) ReplicationStatusCallBack.Invoke($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - Enviando factura ID: {documento.ID_Documento}");

                    // Posts the stored JSON unchanged, including the contingency number,
                    // authorization code and reason fixed when the document was queued.
                    var response = RequestAPI(documento, token, timeOut);

                    // -99999 is RequestAPI's marker for a document the API already holds. It is
                    // reported differently but still marked created below, so it leaves the queue.
                    if (response.pendienteEnvio == -99999)
                    {
                        if (ReplicationStatusCallBack != null) ReplicationStatusCallBack.Invoke($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - ID: {documento.ID_Documento} ya existe el se marca como enviado.");
                    }
                    else
                    {
                        if (ReplicationStatusCallBack != null) ReplicationStatusCallBack.Invoke($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - ID: {documento.ID_Documento} OK.");
                    }

                    // Runs only when RequestAPI returned normally. Any exception skips it, so the
                    // row stays NoEnviado and is retried on the next pass.
                    UpdateEstadoFactura(documento.ID_Documento);
                }
                catch (Exception ex)
                {
                    // Per-document errors are reported to the callback only, and dropped when it
                    // is null, so one failure does not stop the remaining documents.
                    if (ReplicationStatusCallBack != null) ReplicationStatusCallBack.Invoke(StringUtils.FormatString("Error al sinctonizar factura ID {0}. {1}", documento.ID_Documento, ex.Message));
                }
            }


        }



        /// <summary>
        /// Public entry for the full pass. It gets its own token, uses the 60 s timeout, and also
        /// picks up other branches' queued documents older than one day, as built in
        /// GetDocumentosPendientesASincronizar.
        /// </summary>
        public void EnvioFacturasPendientes(Action<String> ReplicationStatusCallBack = null)
        {
            //a. Para las Pendientes, sacar Inicio CAE Y Fin CAE hacia el CAEA de Facturante
            //b. Por cada Factura enviarla por API
            EnvioFacturasPendientesInternal(ReplicationStatusCallBack, null, true);
        }



        /// <summary>
        /// Only reports an all-clear message to the callback and returns null. The explicit
        /// interface implementation further down calls it.
        /// </summary>
        public List<Tuple<int, int>> MostrarAlertaCAEs(Action<String> ReplicationStatusCallBack) 
        {

            //no se implementa por ser CAEA
            if (ReplicationStatusCallBack != null)
            {
                ReplicationStatusCallBack.Invoke("Ninguno de sus CAEs requieren atención");
            }
            return null;

        }
        /// <summary>
        /// Only reports an all-clear message to the callback. Nothing is checked.
        /// </summary>
        public void MostrarAlertaCertificados(Action<string> ReplicationStatusCallBack) 
        {
            //no se implementa por ser CAEA
            if (ReplicationStatusCallBack != null)
            {
                ReplicationStatusCallBack.Invoke("Ninguno de sus certificados electronicos requieren atención");
            }
        }

        /// <summary>
        /// Carrier for the token result. token is empty on failure, and message holds the reason or
        /// "OK".
        /// </summary>
        public class ResponseToken
        {
            public string token { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Serialized with Newtonsoft and Base64-encoded into the p query parameter of the
        /// contingency QR link. Property names are the JSON keys, so renaming one changes the
        /// payload.
        /// </summary>
        public class GenerateQR
        {
            public int ver { get; set; }
            public string fecha { get; set; }
            public long cuit { get; set; }
            public int ptoVta { get; set; }
            public string tipoCmp { get; set; }
            public int nroCmp { get; set; }
            public double importe { get; set; }
            public string moneda { get; set; }
            public double ctz { get; set; }
            public string tipoDocRec { get; set; }
            public long nroDocRec { get; set; }
            public string tipoCodAut { get; set; }
            public long codAut { get; set; }
        }

        /// <summary>
        /// One error entry in an API reply, as listed by ResponseError.errors.
        /// </summary>
        public class Error
        {
            public int code { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Envelope of an API reply with communication status, message and error list.
        /// </summary>
        public class ResponseError
        {
            public int communicationStatus { get; set; }
            public string communicationMsg { get; set; }
            public List<Error> errors { get; set; }
            public object response { get; set; }
            public string StatusDescription { get; set; }
        }


        /// <summary>
        /// Posts one stored request body to ElectronicDocument/ and returns the parsed reply. A
        /// reply without a full number or access data throws with the government message. A web
        /// error whose body contains the duplicate-document text returns pendienteEnvio -99999
        /// instead of throwing. Other web errors throw with the status code and body appended.
        /// </summary>
        private ResponseFirmaDocuments RequestAPI(ENVIO_PENDIENE_FACTURANTE facturaPendiente, string token, int timeOut=60000)
        {
            try
            {

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(StringUtils.FormatString("{0}ElectronicDocument/", URL_WS));
                httpWebRequest.ContentType = "application/json";
                // Bearer scheme with the token from getTokenFacturante.
                httpWebRequest.Headers["Authorization"] = StringUtils.FormatString("Bearer {0}", token);
                httpWebRequest.Method = "POST";
                httpWebRequest.Timeout = timeOut;

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {                   
                    // The JSON is written exactly as stored in XML_GENERADO. It is not rebuilt
                    // from the invoice.
                    streamWriter.Write(facturaPendiente.JSON);
                }
                
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                string result;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }

                var responseObj = JsonConvert.DeserializeObject<Response>(result);
                // Only the first document is checked. A missing fullNumber or accessData counts as
                // a rejection, and the thrown exception reaches the caller's per-document catch.
                if (responseObj.response.documents.FirstOrDefault()?.fiscalData?.fullNumber == null || responseObj.response.documents.FirstOrDefault()?.accessData==null)
                {
                    string errorMessage = $"Error al firmar el documento {facturaPendiente.ID_Documento} - {responseObj.response.documents.FirstOrDefault()?.fiscalData?.governmentMessage}";
                    throw new Exception(errorMessage);
                }
                   



                return responseObj.response;
            }
            catch (WebException webEx)
            {
                var res = webEx.Message + Environment.NewLine;
                // Es necesario para poder acceder a webEx.Response
                WebResponse errorResponse = webEx.Response;
                if (webEx.Response != null)
                {
                    // The using disposes the error response once its body has been read.
                    using (errorResponse)
                    {
                        HttpWebResponse lHttpWebResponse = (HttpWebResponse)errorResponse;
                        res += StringUtils.FormatString("Error Code {0}",lHttpWebResponse.StatusCode);
                        using (Stream data = errorResponse.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            string text = reader.ReadToEnd();
                            res += Environment.NewLine + text;

                            // The duplicate check runs on the accumulated text, which includes the
                            // reply body. An already registered document can then leave the queue
                            // as sent.
                            if (res.Contains("Ya existe en Facturante un Comprobante emitido para la empresa"))
                                return new ResponseFirmaDocuments { pendienteEnvio = -99999};
                        }
                    }
                }

                String errorMessage = $"Error al firmar el documento {facturaPendiente.ID_Documento} - {res}";
                // Wraps the WebException with the document ID and reply details, so the caller
                // reports one readable message per document.
                throw new Exception(errorMessage, webEx);

            }
            catch (Exception ex2)
            {
                LogHelper.LogFacturacionMessage("Facturante: ERROR GENERAL EX: " + ex2.Message);
                throw;
            }

        }

        /// <summary>
        /// Returns true when an HTTP GET to a fixed public site opens, and false on any exception.
        /// </summary>
        private bool TestConnection()
        {
            try
            {
                //check for internet connectivity
                using (var client = new WebClient())
                using (var stream = client.OpenRead("http://www.google.com")){ return true;}
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the single request for one invoice: identification, associations for credit
        /// notes, items, header modifications for discounts, rounding and surcharge, internal-tax
        /// tributes, comments, receiver and the stored contingency counters. Header pos is POS_CAE,
        /// and the contingency path overwrites it. It also appends payment text to
        /// factura.Observaciones, so building twice for one invoice repeats that text.
        /// </summary>
        private RequestFirma CreateRequestFirma(FacturaSelectionData factura, bool enviarItemsNegativos, bool recargoComoItem = false)
        {
            #region FActuranteTrae

            List<Document> docs = new List<Document>();

            // The local invoice ID goes in as the primary external identification, under a fixed
            // software id.
            List<Identification> lstIdent = new List<Identification>() { new Identification() { ExternalSoftwareId = 12, Code = factura.ID.ToString(), Primary = true } };

            List<OtherAssociation> lstOtherAssociations = null;
            List<FiscalAssociation> lstFiscalAssociations = null;

            // A devolution must reference what it cancels. It gets a fiscal association when the
            // cancelled invoice's SerieInterna parses as an int, used as its POS prefix. Otherwise
            // it gets a generic association carrying a date range.
            if (GetDocumentGeneralType(factura) == (int)GeneralDocumentType.DevolutionDocument)
            {
                int POSOriginal = 0;
                // When TryParse fails, the else branch runs, so a POSOriginal of 0 is never sent.
                if (factura.FacturaAnulacion != null && int.TryParse(factura.FacturaAnulacion.SerieInterna, out POSOriginal))
                {
                    // Points at a basic document of the same document type as this credit note.
                    // FacturaAnulacionNumeroInterno must have a value here, or .Value throws.
                    var fiscalAssociation = new FiscalAssociation()
                    {
                        PosPrefix = POSOriginal,
                        GeneralDocumentType = (int)GeneralDocumentType.BasicalDocument,
                        DocumentType = GetDocumentType(factura),
                        Number = Convert.ToInt32(factura.FacturaAnulacionNumeroInterno.Value)
                    };

                    lstFiscalAssociations = new List<FiscalAssociation>
                    {
                        fiscalAssociation
                    };
                }
                else
                {

                    OtherAssociation otherAssociation = new OtherAssociation();
                    otherAssociation.TypeId = 11;
                    otherAssociation.Name = "Devolución";
                    otherAssociation.Reason = "Devolución";
                    otherAssociation.Attributes = new List<Attribute>();
                    // Begin and end dates are both the cancelled document's date in yyyy-MM-dd, or
                    // yesterday when there is no cancelled document.
                    otherAssociation.Attributes.Add(new Attribute() { attribute = "BeginDate", value = factura.FacturaAnulacion==null? DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") : factura.FacturaAnulacion.FechaDocumento.ToString("yyyy-MM-dd") });
                    otherAssociation.Attributes.Add(new Attribute() { attribute = "EndDate", value = factura.FacturaAnulacion==null? DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"): factura.FacturaAnulacion.FechaDocumento.ToString("yyyy-MM-dd")});

                    lstOtherAssociations = new List<OtherAssociation>
                    {
                        otherAssociation
                    };                 
                }

                
            }


            



            List<Item> lstItems = new List<Item>();

            // TotalFinalVenta sums the net line amounts. It only feeds the rounding adjustment
            // further down.
            decimal TotalFinalVenta = 0;
            // mods are document-level modifications placed in the header. Each moditem list
            // belongs to a single item.
            List<Modifications> mods = new List<Modifications>();
            // HTML-style comment text sent as detail.comments. Entries are separated with <br>.
            string observaciones = "";
            // Both callers in this class pass false, so the else branch is the one taken.
            if (enviarItemsNegativos)
            {
                foreach (IFacturaLinea lineaFac in factura.LineasReales)
                {

                    List<Modifications> moditem = new List<Modifications>();
                    // Voucher lines keep their own total and only their own discount. Other lines
                    // also get the invoice-wide percentage discount.
                    if (lineaFac.IsValeAutoGenerado || lineaFac.IsValeMedioPago)
                    {
                        TotalFinalVenta += Math.Round(lineaFac.TotalLinea, 2);
                        if (lineaFac.Descuento > 0)
                        {
                            Modifications modLinea = new Modifications() { Reason = "", Amount = decimal.ToDouble(Math.Round(lineaFac.Descuento, 2)), AmountType = 2, Type = (int)ModificationsType.Discount };
                            moditem.Add(modLinea);
                        }
                    }
                    else
                    {
                        // Example: TotalLinea 100 with a 10% invoice discount adds 90.0000 to the
                        // total.
                        TotalFinalVenta += Math.Round(lineaFac.TotalLinea * (1 - ((decimal)factura.DescuentoTotalPorcentajeSinConsiderarVales / 100)), 4);

                        // Combines the line's own discount with the invoice percentage through
                        // Factura.MultipicarDescuentos and rounds to 2 decimals. Only a positive
                        // result becomes a modification.
                        decimal mulDescuentos = Math.Round(Factura.MultipicarDescuentos(Math.Round(lineaFac.DescuentoUsuarioYPromoReglas, 2), (decimal)factura.DescuentoTotalPorcentajeSinConsiderarVales), 2);
                        if (mulDescuentos > 0)
                        {

                            Modifications modLinea = new Modifications() { Reason = "", Amount = decimal.ToDouble(mulDescuentos), AmountType = 2, Type = (int)ModificationsType.Discount };
                            moditem.Add(modLinea);

                        }
                    }
                    // quantity goes through Convert.ToInt32, which rounds to the nearest even
                    // integer on ties, so 1.5 becomes 2 and 2.5 becomes 2. The GTIN is preferred
                    // as the code. Without one, the SKU is sent with the other-code type.
                    Item itemFac = new Item()
                    {
                        quantity = Convert.ToInt32(lineaFac.Cantidad),
                        description = lineaFac.TextoLinea,
                        price = new Price() { unitprice = decimal.ToDouble(lineaFac.PrecioUnitario) },
                        code = new Code() { code = StringUtils.IsNullOrEmpty(lineaFac.CodigoGTIN) ? lineaFac.CodigoSKU : lineaFac.CodigoGTIN, codeType = StringUtils.IsNullOrEmpty(lineaFac.CodigoGTIN) ? (int)CodeType.OtroCodigo : (int)CodeType.CodeEAN128User },
                        vat = ConvertImpuestoToVAT(lineaFac.TextoLinea, decimal.ToDouble(lineaFac.Impuesto)),
                        modifications = moditem
                    };
                    lstItems.Add(itemFac);
                }

            }
            else
            {
                foreach (IFacturaLinea lineaFac in factura.LineasReales)
                {
                    List<Modifications> moditem = new List<Modifications>();
                    decimal importeITems = 0;
                    // A voucher used as payment is listed in the comments. With a negative
                    // quantity it is subtracted at header level. Otherwise it is sent as an item
                    // priced with VAT included.
                    if (lineaFac.IsValeMedioPago)
                    {
                        observaciones += StringUtils.FormatString(" *** Pago Vale: {0}", lineaFac.TextoLinea) + "<br>";

                        importeITems = Math.Round(lineaFac.TotalLinea, 4);
                        TotalFinalVenta += importeITems;

                        if (lineaFac.Cantidad < 0)
                        {
                            // Math.Abs makes the header discount positive whatever the line sign.
                            // The SKU is sent as the reason.
                            Modifications modLinea = new Modifications() { Amount = Math.Abs(decimal.ToDouble(importeITems)), AmountType = (int)AmountType.Amount, Type = (int)ModificationsType.Discount, Reason = lineaFac.CodigoSKU };
                            mods.Add(modLinea);
                        }
                        else
                        {
                            // The unit price here is the rounded line total, not PrecioUnitario,
                            // and is flagged as VAT-inclusive.
                            Item itemFac = new Item()
                            {
                                quantity = Convert.ToInt32(lineaFac.Cantidad),
                                description = lineaFac.TextoLinea,
                                price = new Price() { unitprice = decimal.ToDouble(importeITems), priceType = (int)PriceType.UnitPriceIncludingVAT },
                                code = new Code() { code = StringUtils.IsNullOrEmpty(lineaFac.CodigoGTIN) ? lineaFac.CodigoSKU : lineaFac.CodigoGTIN, codeType = StringUtils.IsNullOrEmpty(lineaFac.CodigoGTIN) ? (int)CodeType.OtroCodigo : (int)CodeType.CodeEAN128User },
                                vat = ConvertImpuestoToVAT(lineaFac.TextoLinea, decimal.ToDouble(lineaFac.Impuesto))
                            };
                            lstItems.Add(itemFac);
                        }

                    }
                    else
                    {
                        if (lineaFac.IsValeAutoGenerado)
                            importeITems = Math.Round(lineaFac.TotalLinea, 4);
                        else
                            importeITems = Math.Round(lineaFac.TotalLinea * (1 - ((decimal)factura.DescuentoTotalPorcentajeSinConsiderarVales / 100)), 4);
                        TotalFinalVenta += importeITems;


                        // Only positive quantities become items. Zero or negative quantities go to
                        // the else branch and are sent as a header discount plus a comment entry.
                        if (lineaFac.Cantidad > 0)
                        {
                            if (!lineaFac.IsValeAutoGenerado)
                            {
                                decimal mulDescuentos = Math.Round(Factura.MultipicarDescuentos(Math.Round(lineaFac.DescuentoUsuarioYPromoReglas, 2), (decimal)factura.DescuentoTotalPorcentajeSinConsiderarVales), 2);

                                if (mulDescuentos > 0)
                                {
                                    Modifications modLinea = new Modifications() { Reason = "", Amount = decimal.ToDouble(mulDescuentos), AmountType = 2, Type = (int)ModificationsType.Discount };
                                    moditem.Add(modLinea);
                                }
                            }
                            // The VAT rate passed on excludes the line's internal tax, which is
                            // sent separately as a tribute. For example, Impuesto 29 and
                            // ImpuestoInterno 8 map 21 to Vat.Basic. The cast requires every such
                            // line to be a FacturaLineaSelectionData.
                            Item itemFac = new Item()
                            {
                                quantity = Convert.ToInt32(lineaFac.Cantidad),
                                description = lineaFac.TextoLinea,
                                price = new Price() { unitprice = decimal.ToDouble(lineaFac.PrecioUnitario) },
                                code = new Code() { code = StringUtils.IsNullOrEmpty(lineaFac.CodigoGTIN) ? lineaFac.CodigoSKU : lineaFac.CodigoGTIN, codeType = StringUtils.IsNullOrEmpty(lineaFac.CodigoGTIN) ? (int)CodeType.OtroCodigo : (int)CodeType.CodeEAN128User },
                                vat = ConvertImpuestoToVAT(lineaFac.TextoLinea, decimal.ToDouble(lineaFac.Impuesto - ((FacturaLineaSelectionData)lineaFac).ImpuestoInterno)),
                                modifications = moditem
                            };
                            lstItems.Add(itemFac);
                        }
                        else
                        {
                            //Cuando un item es con cantidad negativa se informa como modificación y en las observaciones
                            observaciones += StringUtils.FormatString(" *** Cambio: {0} | Cantidad: {1} | Precio: ${2}", lineaFac.TextoLinea, Math.Abs(lineaFac.Cantidad), Math.Abs(lineaFac.TotalLinea)) + "<br>";
                            // Math.Abs makes the discount amount positive whatever the sign of
                            // importeITems. The SKU identifies the line in Reason.
                            Modifications modLinea = new Modifications() { Amount = Math.Abs(decimal.ToDouble(importeITems)), AmountType = (int)AmountType.Amount, Type = (int)ModificationsType.Discount, Reason = lineaFac.CodigoSKU };
                            mods.Add(modLinea);
                        }
                    }



                }
            }

            #region Ajustes de monto por redondeo
            // When the net total plus rounding and surcharge is at or below 0.01, an extra
            // discount of its absolute value plus 0.001 is added. A net of -5.00 adds a 5.001
            // discount. A net of exactly 0 adds 0.001.
            if (decimal.ToDouble(TotalFinalVenta +factura.Redondeo + factura.Recargo) <= 0.01)
            {

                Modifications modLinea = new Modifications() { Reason = "Redondeo", Amount = decimal.ToDouble(Math.Abs(TotalFinalVenta+factura.Redondeo + factura.Recargo))+ 0.001, AmountType = (int)AmountType.Amount, Type = (int)ModificationsType.Discount };
                mods.Add(modLinea);
            }
            #endregion


            // Rounding becomes one header modification of the absolute amount, rounded to 2
            // decimals. The sign of RedondeoConSigno, flipped for devolutions, decides between
            // discount and increase.
            if (Math.Abs(factura.Redondeo) > 0)
            {
                decimal Descuentorecargoconsigno = factura.RedondeoConSigno;
                if (GetDocumentGeneralType(factura) == (int)GeneralDocumentType.DevolutionDocument)
                    Descuentorecargoconsigno = Descuentorecargoconsigno * -1;

                //siempre viene al reves negativo=Recargo positivo=Descuento (no importa el metodo de facturacion)
                Modifications modLinea = new Modifications() { Reason = "Redondeo", Amount = Math.Abs(decimal.ToDouble(Math.Round(factura.Redondeo, 2))), AmountType = (int)AmountType.Amount, Type = (Descuentorecargoconsigno > 0 ? (int)ModificationsType.Discount : (int)ModificationsType.PriceIncrease) };
                mods.Add(modLinea);
            }



            // A surcharge goes out either as a VAT-inclusive item with a fixed code and basic VAT,
            // or, like rounding, as a signed header modification. The choice follows
            // recargoComoItem.
            if (Math.Abs(factura.Recargo) > 0)
            {
                if (recargoComoItem)
                {
                    //Creamos un item con el recargo
                    Item itemFacIVA = new Item()
                    {
                        quantity = 1,
                        description = "Recargo",
                        price = new Price() { unitprice = decimal.ToDouble(Math.Abs(factura.Recargo)), priceType = (int)PriceType.UnitPriceIncludingVAT },
                        code = new Code() { code = "7790001001054", codeType = (int)CodeType.CodeEAN128User },
                        vat = (int)Vat.Basic
                    };
                    lstItems.Add(itemFacIVA);
                }
                else
                {
                    decimal Descuentorecargoconsigno = factura.RecargoConSigno;
                    if (GetDocumentGeneralType(factura) == (int)GeneralDocumentType.DevolutionDocument)
                        Descuentorecargoconsigno = Descuentorecargoconsigno * -1;

                    //siempre viene al reves negativo=Recargo positivo=Descuento (no importa el metodo de facturacion)
                    Modifications modLinea = new Modifications() { Reason = "Recargo", Amount = Math.Abs(decimal.ToDouble(Math.Round(factura.Recargo, 2))), AmountType = (int)AmountType.Amount, Type = (Descuentorecargoconsigno > 0 ? (int)ModificationsType.Discount : (int)ModificationsType.PriceIncrease) };

                    mods.Add(modLinea);
                }
            }

            #endregion

            #region tributes
            List<Tribute> tributes = new List<Tribute>();

            // Internal tax per line is the discounted line amount times its percentage. For
            // example, 200 at 8 gives 16, and 200 is reported as the affected amount. Lines with
            // ImpuestoInterno 0 are skipped, and no tribute is added when the sum is 0.
            var impuestoInterno = Convert.ToDouble(factura.Lineas.Where(x => x.ImpuestoInterno > 0).Sum(x => (x.ImporteLineaDescIncludios * (x.ImpuestoInterno / 100))  ));
            
            if (impuestoInterno > 0)
            {
                var totImpIntenno = Convert.ToDouble(factura.Lineas.Where(x => x.ImpuestoInterno > 0).Sum(x => x.ImporteLineaDescIncludios));
                tributes.Add(new Tribute { amount = impuestoInterno, amountAffected = totImpIntenno, amountType = (int)AmountType.Amount, tributeId = (int)Tributes.ObjetoSuntuario,comment="Objetos suntuarios" });
            }
            #endregion

            #region Condiciones de Venta

            // The sell-condition list is sent empty. Payments are described in the comment text
            // instead.
            List<SellCondition> lstConditions = new List<SellCondition>();


            // Each non-voucher payment adds one entry to the request comments, ended with <br>,
            // and the same text to the invoice's own Observaciones, ended with a newline. Card
            // payments also carry the card name and installment count.
            foreach (FacturaMedioPagoSelectionData medPago in factura.MediosPagoSinVale)
            {
                if (medPago.TipoMedioPago == TipoMPago.Tarjeta)
                {
                    observaciones += $" *** Pago Tarjeta: ${medPago.Monto} {medPago.TarjetaNombre} {medPago.TarjetaCreditoCuotas} Cuota/s";
                    factura.Observaciones += $" *** Pago Tarjeta: ${medPago.Monto} {medPago.TarjetaNombre} {medPago.TarjetaCreditoCuotas} Cuota/s";
                }
                else
                {
                    observaciones += $" *** Pago {medPago.TipoMedioPagoCodigo}: ${medPago.Monto}";
                    factura.Observaciones += $" *** Pago {medPago.TipoMedioPagoCodigo}: ${medPago.Monto}";
                }

                observaciones += "<br>";
                factura.Observaciones += Environment.NewLine;
            }

            decimal totalInteresesPlanesPago = factura.GetTotalInteresesPlanesPago();
            // Plan interest is noted as bonified only when there is no surcharge. C2 formats it in
            // the current culture's currency.
            if (totalInteresesPlanesPago > 0 && factura.Recargo==0)
            {
                observaciones += "<br>" + $"** INTERES BONIFICADO {totalInteresesPlanesPago:C2} **" + "<br>";
                factura.Observaciones += Environment.NewLine + $"** INTERES BONIFICADO {totalInteresesPlanesPago:C2} **" + Environment.NewLine;

            }
                


            #endregion

            #region Mail Cliente
            // Without a customer id, GetMailCliente receives 0 and returns an empty string.
            // Anything failing IsValidEmail becomes null, which drops both the email delivery
            // settings and the receiver's mail list.
            string mailToSend = GetMailCliente(factura.IDCliente.HasValue ? factura.IDCliente.Value : 0);

            if (!StringUtils.IsValidEmail(mailToSend)) mailToSend = null;

            #endregion

            // The issue date is today as yyyy/MM/dd. receiver is null when the customer name is
            // blank. Without a RUT, the document number goes through StringUtils.LimitMaxLength
            // with 11 and the tax treatment is consumer/final. With one, the RUT is sent without
            // dashes. contingencyDetail carries the counters InitDataCAEA loaded, so that method
            // must have run first.
            RequestFirma requestFirma = new RequestFirma
            {
                header = new Header
                {
                    settings = StringUtils.IsNullOrEmpty(mailToSend) ? null : new Settings { deliveryDetails = new DeliveryDetails { Method = new List<MethodDelivery> { new MethodDelivery { DeliveryMethod=(int)DeliveryMethods.Email} } } },
                    documentType = GetDocumentType(factura),
                    documentGeneralType = GetDocumentGeneralType(factura),
                    detail = new Detail
                    {
                        pos = int.Parse(POS_CAE),
                        Dates = new List<DatesDocument>() { new DatesDocument() { DateTime = DateTime.Now.ToString("yyyy/MM/dd"), DateType = (int)DateTypes.IssueDate } },
                        comments = observaciones,
                        sellCondition = lstConditions
                    },
                    receiver = StringUtils.IsNullOrWhiteSpace(factura.Cliente) ? null : new Receiver
                    {
                        documentType = ConvertTipoDocumentoCliente(factura.ClienteIDTipoDocIdentidad, factura.ClienteRUT),
                        documentNumber = StringUtils.IsNullOrEmpty(factura.ClienteRUT) ? StringUtils.LimitMaxLength(factura.ClienteNroDocumentoAsNumber, 11, true) : factura.ClienteRUT.Replace("-", ""),
                        businessName = factura.Cliente,
                        taxTreatment = StringUtils.IsNullOrEmpty(factura.ClienteRUT) ? (int)TaxTreatment.ConsumerOrFinal : (int)TaxTreatment.INComprador,
                        Mails= StringUtils.IsNullOrEmpty(mailToSend) ? null : new List<MailReceiver> { new MailReceiver { Mail = mailToSend, RoleId = 1 } }
                    },
                    address = null ,
                    identification = lstIdent,
                    otherAssociations = lstOtherAssociations,
                    fiscalAssociations = lstFiscalAssociations,
                    modifications = mods,
                    tributes = tributes,

                },
                items = lstItems,
                contingencyDetail = lstLastCAEA

            };

            return requestFirma;
        }

       

        /// <summary>
        /// Posts the request to ElectronicDocument/ with TimeOutFacturacion and returns the parsed
        /// reply. Request and response are appended to daily log files. On success, any contingency
        /// data in the reply refreshes the stored counters. On a web failure other than 400, the
        /// request already built is reused for the contingency path.
        /// </summary>
        public ResponseFirmaDocuments FirmarFacturaFacturante(string token, FacturaSelectionData factura)
        {
            bool enviarItemsNegativos = false;
            List<RequestFirma> lstReqFirma = new List<RequestFirma>();

            try
            {
                LogHelper.LogFacturacionMessage("Facturante: Generando JSON Factura");
                // Built before the HTTP call, so the WebException catch below can hand the same
                // list to CreateAndSaveDocumentCAEA.
                RequestFirma req = CreateRequestFirma(factura, enviarItemsNegativos, recargoComoItemParam);
                lstReqFirma.Add(req);
                LogHelper.LogFacturacionMessage("Facturante: JSON Factura Generado");

                //Aca comenzamos el firmado
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(StringUtils.FormatString("{0}ElectronicDocument/", URL_WS));
                httpWebRequest.Timeout = TimeOutFacturacion;
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Headers["Authorization"] = StringUtils.FormatString("Bearer {0}", token);
                httpWebRequest.Method = "POST";


                // The folder is created on demand. File names carry the date as MM_dd_yyyy, giving
                // one request file and one response file per day.
                string logPath = @"C:\iPoint_Files\Logs\Facturante\";
                if (!Directory.Exists(logPath))
                    Directory.CreateDirectory(logPath);

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    
                    // The body is a JSON array holding one request, the same shape
                    // SaveDocumentoPendiente stores and GetNumeroCAEAPendiente reads back.
                    string json = JsonConvert.SerializeObject(lstReqFirma);
                    File.AppendAllText(logPath + StringUtils.FormatString("Facturante_Request_{0:MM_dd_yyyy}.txt",  DateTime.Today), StringUtils.FormatString("Factura ID{0}\r\n {1}\r\n", factura.ID, json));
                    streamWriter.Write(json);


                }

                HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();

                string result;

                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();

                    File.AppendAllText(logPath + StringUtils.FormatString("Facturante_Response_{0:MM_dd_yyyy}.txt", DateTime.Today), StringUtils.FormatString("Factura ID{0} - {2}\r\n {1}\r\n", factura.ID, result,DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss")));
                }

                var responseObj = JsonConvert.DeserializeObject<Response>(result);
                // Same acceptance check as RequestAPI. The exception thrown here is rethrown by
                // the last catch, so a rejected document does not fall back to contingency.
                if (responseObj.response.documents.FirstOrDefault()?.fiscalData?.fullNumber == null || responseObj.response.documents.FirstOrDefault()?.accessData == null)
                {
                    string errorMessage = $"Error al firmar el documento {factura.ID} - {responseObj.response.documents.FirstOrDefault()?.fiscalData?.governmentMessage}";
                    throw new Exception(errorMessage);
                }


                // Only the first contingency detail's contingencyPos is saved. It is stored under
                // POS_CAEA with this invoice's branch.
                ContingencyData dataContingency = responseObj.response.contingencyData;
                var dataContin = dataContingency?.contingencyDetail.FirstOrDefault();
                if (dataContin != null)               
                    SaveLastNumberCAEA(responseObj.response.contingencyData.contingencyDetail.FirstOrDefault()?.contingencyPos, factura.IDSucursal, int.Parse(POS_CAEA));                
                else
                    LogHelper.LogFacturacionMessage("*** No se recibieron datos de contingencia para sincronizar");


                return responseObj.response;
            }
            catch (WebException webEx)
            {

                // A 400 reply throws from GetErrorExceptionWeb and skips the fallback. Other
                // failures, such as timeouts, go to contingency with an E2 reason.
                string msgError = GetErrorExceptionWeb(webEx, factura.ID);
                return CreateAndSaveDocumentCAEA(lstReqFirma, factura, "E2 - Error al intentar firmar por CAE: " + msgError);

            }
            catch (Exception ex2)
            {
                LogHelper.LogFacturacionMessage("Facturante: ERROR GENERAL EX: " + ex2.Message);
                throw;
            }

        }

        /// <summary>
        /// Builds a readable message from the exception text, the HTTP status and the reply body,
        /// prefixed with the invoice ID when one is given. A name-resolution failure gets a hint to
        /// check the API URL.
        /// </summary>
        private string GetErrorExceptionWeb(WebException webEx,long? idFactura)
        {
            LogHelper.LogFacturacionMessage("Facturante: ERROR WEB EX: " + webEx.Message);
            var res = webEx.Message + Environment.NewLine;
            // Es necesario para poder acceder a webEx.Response
            System.Net.HttpStatusCode lHttpStatusCode = default(System.Net.HttpStatusCode);
            // Without a response, the status keeps its default of 0, which is never BadRequest.
            // Timeouts and resolution failures are therefore always returned, not thrown.
            WebResponse errorResponse = webEx.Response;
            if (webEx.Response != null)
            {
                using (errorResponse)
                {
                    HttpWebResponse lHttpWebResponse = (HttpWebResponse)errorResponse;
                    lHttpStatusCode = lHttpWebResponse.StatusCode;
                    res += StringUtils.FormatString("Error Code {0}",lHttpWebResponse.StatusCode);
                    using (Stream data = errorResponse.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        res += Environment.NewLine + text;
                    }
                }
            }

            string errorMessage = idFactura.HasValue ? $"Error al firmar el documento {idFactura} - {res}" : res;
            if (webEx.Status == WebExceptionStatus.NameResolutionFailure)
            {
                errorMessage += Environment.NewLine + "Verificar la URL de la API de Facturante";                        
            }

            // A 400 Bad Request is thrown instead of returned. Callers treat it as a hard
            // rejection, not a connectivity problem, so it never triggers contingency.
            if (lHttpStatusCode == HttpStatusCode.BadRequest)
                throw new Exception(errorMessage, webEx);

            return errorMessage;
        }


        /// <summary>
        /// Contingency path. It numbers the request with the next stored CAEA number, stamps the
        /// authorization code valid today, queues the JSON, advances the counter, and returns a
        /// synthetic AUTHORIZED reply with a QR link. InitDataCAEA must have run first. Having no
        /// counters, no counter for this kind, no matching row, or no code valid today each throws.
        /// </summary>
        private ResponseFirmaDocuments CreateAndSaveDocumentCAEA(List<RequestFirma> lstReqFirma, FacturaSelectionData factura, string error)
        {
            // An empty list means no counters have ever been stored for POS_CAEA, so no
            // contingency number can be assigned.
            if (!lstLastCAEA.Any()) throw new Exception(StringUtils.FormatString("Error al firmar por primera vez un CAE. {0}", error));

            LogHelper.LogFacturacionMessage(StringUtils.FormatString("Facturante: Intentando Firmar por CAEA. Motivo: {0}", error));
            AuthotizationDataCAEA dataCAEA = null;

            if (lastNumberCAEA == null)
            {
                throw new BusinessException(StringUtils.FormatString("No se encontró número de CAEA para emitir la factura {0}. Error Interno de CAE:{1}", factura.ID, error), IPoint.Commons.Exceptions.ExceptionType.ERROR);
            }
            else
            {
                // Re-reads the row for the current kind to get the prefix, the last number and
                // both authorization periods.
                dataCAEA = GetAuthotizationDataCAEA(documentTypeCAEA,generalDocumentType,int.Parse(POS_CAEA));

                if (dataCAEA == null)
                    throw new BusinessException(StringUtils.FormatString("No se encontró número de CAEA para emitir la factura {0}.", factura.ID), IPoint.Commons.Exceptions.ExceptionType.ERROR);
            }

            // The next number is the stored LastNumber plus 1, so 182 gives 183. The same value
            // feeds the QR and the full number below.
            lstReqFirma.First().header.detail.authorizedNumber = Convert.ToInt32(dataCAEA.LastNumber) + 1;
            // Uses the current code when today lies in the current period, inclusive at both ends.
            // Otherwise it uses the next code if a next period exists and contains today.
            // Otherwise the result is null.
            var authorizatioCode = (DateTime.Today >= dataCAEA.validFromCurrent && DateTime.Today <= dataCAEA.validFromThruCurrent) ? dataCAEA.authorizationCodeCurrent : (((dataCAEA.validFromNext != null && (DateTime.Today >= dataCAEA.validFromNext) && (DateTime.Today <= dataCAEA.validFromThruNext)) ? dataCAEA.authorizationCodeNext : null));


            if (authorizatioCode == null) throw new BusinessException(StringUtils.FormatString("No se encontró Authorization Code para el periodo actual. Factura {0}.", factura.ID), IPoint.Commons.Exceptions.ExceptionType.ERROR);
            lstReqFirma.First().header.detail.fiscalAuthorizationCode = authorizatioCode;
            lstReqFirma.First().header.detail.contingencyReason = error;
            // The pos switches to POS_CAEA, and contingencyReason carries the E1 or E2 text into
            // the queued JSON.
            lstReqFirma.First().header.detail.pos = int.Parse(POS_CAEA);

            // Checked before SaveDocumentoPendiente, which always leaves a row behind.
            bool facturaPendiente = IsFacturaPendieenteEnvio(factura.ID);

            SaveDocumentoPendiente(lstReqFirma, error, factura.ID);

            // The counter moves only when no row existed for this document before. Re-queuing the
            // same document therefore does not consume a second number.
            if (!facturaPendiente)
            {
                //Incrementamos correlativo por CAEA
                IncrementNumberCAEA(lastNumberCAEA, factura.IDSucursal, int.Parse(POS_CAEA));
            }
            

            // QR fields. The date is today at midnight in ISO form. cuit is the branch tax number
            // with spaces, dots and dashes removed. Without a receiver, the type is -1 and the
            // number 0. Convert.ToInt64 needs numeric text for the tax number, the receiver number
            // and the authorization code.
            var generateQR = new GenerateQR
            {
                ver = 1,
                fecha = DateTime.Today.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"),
                cuit = Convert.ToInt64(StringUtils.QuitSpaces_Dots_Dash(factura.NroRegImpositivoSucursal)),
                ptoVta = Convert.ToInt32(dataCAEA.Prefix),
                tipoCmp = ConvertDocumentTypeToTipoComprobanteAFIP(documentTypeCAEA, generalDocumentType),
                nroCmp = Convert.ToInt32(dataCAEA.LastNumber) + 1,
                importe = decimal.ToDouble(factura.TotalFinalIVAIncl),
                moneda = ConvertCodigoMonedaToMonedaAFIP(factura.MonedaCodigo),
                ctz = 1,
                tipoDocRec = ConvertDocumentTypeToTipoDocRecAFIP(lstReqFirma.First().header.receiver != null ? lstReqFirma.First().header.receiver.documentType : -1),
                nroDocRec = lstReqFirma.First().header.receiver != null ? Convert.ToInt64(lstReqFirma.First().header.receiver.documentNumber) : 0,
                tipoCodAut = "A",
                codAut = Convert.ToInt64(authorizatioCode)
            };

            var json = JsonConvert.SerializeObject(generateQR);
            var urlAfip = "https://www.afip.gob.ar/fe/qr/";

            // The QR link is the JSON, UTF-8 and Base64 encoded by Base64Encode, appended as the p
            // parameter.
            var qr = StringUtils.FormatString("{0}?p={1}", urlAfip, Base64Encode(json));

            //Retornamos documento pendiente de envió
            ResponseFirmaDocuments retorno = new ResponseFirmaDocuments { pendienteEnvio = 1, documents = new List<Document> { new Document {state = new State{id =(int)EstadoFacturante.Authorized,state="AUTHORIZED" } , fiscalData = new FiscalData() { fullNumber = ConvertToFullNumber(dataCAEA.Prefix, dataCAEA.LastNumber + 1, documentTypeCAEA, generalDocumentType), fiscalAuthorizationMode = "CAEA", nationalAuthorizationCode= (DateTime.Today >= dataCAEA.validFromCurrent && DateTime.Today <= dataCAEA.validFromThruCurrent) ? dataCAEA.authorizationCodeCurrent : dataCAEA.authorizationCodeNext, nationalAuthorizationCodeExpires=(DateTime.Today >= dataCAEA.validFromCurrent && DateTime.Today <= dataCAEA.validFromThruCurrent ) ? dataCAEA.validFromThruCurrent.ToString("dd/MM/yyyy") : ( (dataCAEA.validFromThruNext==null? null : dataCAEA.validFromThruNext.Value.ToString("dd/MM/yyyy")))},
            accessData = new AccessData() { qrUrl = null, pdfUrl=null,fiscalQrUrl=qr  } }   } };
            // The synthetic reply has pendienteEnvio 1, state Authorized, mode "CAEA", a full
            // number such as "FB 0005-183" from ConvertToFullNumber, and the expiry as dd/MM/yyyy.
            // FirmarFactura reads it exactly like an API reply.
            return retorno;
        }

        /// <summary>
        /// Upserts the queued row. It inserts the row when the document has none, otherwise it
        /// overwrites the JSON, message and state. The state is always reset to NoEnviado, so a row
        /// already marked created becomes pending again.
        /// </summary>
        private void SaveDocumentoPendiente(List<RequestFirma> lstReqFirma, string mensajeError, long idFactura)
        {
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                string query = "IF NOT EXISTS(SELECT 1 FROM ENVIO_PENDIENE_FACTURANTE WHERE ID_DOCUMENTO=@idDocument) " +
                               "INSERT INTO dbo.ENVIO_PENDIENE_FACTURANTE (ID_DOCUMENTO,XML_GENERADO,Estado,Mensaje) VALUES (@idDocument,@jsonRequest,@estado, @mensaje) " +
                               " else  UPDATE ENVIO_PENDIENE_FACTURANTE SET  XML_GENERADO=@jsonRequest,Estado=@estado,Mensaje=@mensaje WHERE ID_DOCUMENTO=@idDocument";

                using (SqlCommand sqlCmd = new SqlCommand(query, sqlCon))
                {

                    sqlCmd.Parameters.AddWithValue("@idDocument", idFactura);
                    sqlCmd.Parameters.AddWithValue("@jsonRequest", JsonConvert.SerializeObject(lstReqFirma));
                    sqlCmd.Parameters.AddWithValue("@estado", (int)EstadoCFE.NoEnviado);
                    sqlCmd.Parameters.AddWithValue("@mensaje", mensajeError);
                    sqlCon.Open();
                    sqlCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// True only when exactly one row exists for the document. COUNT(*) returns an int, which
        /// is read with GetInt32.
        /// </summary>
        private bool IsFacturaPendieenteEnvio(long idFactura)
        {
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                sqlCon.Open();
                SqlCommand sqlCmd2 = sqlCon.CreateCommand();
                sqlCmd2.CommandText = "SELECT COUNT(*) FROM ENVIO_PENDIENE_FACTURANTE WHERE  ID_DOCUMENTO=@idDocument";
                sqlCmd2.Parameters.AddWithValue("@idDocument", idFactura);

                Int32 cantidadPendiente = 0;
                using (SqlDataReader sqlReader2 = sqlCmd2.ExecuteReader())
                {
                    if (sqlReader2.Read())
                    {
                        cantidadPendiente = sqlReader2.IsDBNull(0) ? 0 : sqlReader2.GetInt32(0);
                    }

                    return cantidadPendiente == 1;
                                     
                }
            }
        }
        /// <summary>
        /// Returns authorizedNumber from the first request in the stored JSON, only for a row still
        /// NoEnviado. Returns null when there is no such row. A NULL column comes back as DBNull,
        /// which the as cast also turns into null.
        /// </summary>
        private int? GetNumeroCAEAPendiente(long idFactura)
        {
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                sqlCon.Open();
                SqlCommand sqlCmd2 = sqlCon.CreateCommand();
                sqlCmd2.CommandText = "SELECT XML_GENERADO FROM ENVIO_PENDIENE_FACTURANTE WHERE  ID_DOCUMENTO=@idDocument AND Estado=@Estado";
                sqlCmd2.Parameters.AddWithValue("@idDocument", idFactura);
                sqlCmd2.Parameters.AddWithValue("@Estado", (int)EstadoCFE.NoEnviado);

                string json = sqlCmd2.ExecuteScalar() as string;
                return json == null ? (int?)null : JsonConvert.DeserializeObject<List<RequestFirma>>(json).First().header.detail.authorizedNumber;
            }
        }

        /// <summary>
        /// Returns NoEnviado rows joined to Documento. By default the OR 1=2 clause is never true,
        /// so only documents issued by posiPoint's branch are returned. For the full pass it
        /// becomes a date test, so documents older than one day from any branch are included too.
        /// NULL columns become 0 or empty strings.
        /// </summary>
        private List<ENVIO_PENDIENE_FACTURANTE> GetDocumentosPendientesASincronizar(bool includeOtherSucursales)
        {
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                sqlCon.Open();
                SqlCommand sqlCmd2 = sqlCon.CreateCommand();
                 sqlCmd2.CommandText = @"SELECT   ENVIO_PENDIENE_FACTURANTE.ID_DOCUMENTO
                                            ,ENVIO_PENDIENE_FACTURANTE.XML_GENERADO
                                            ,ENVIO_PENDIENE_FACTURANTE.Estado
                                            ,ENVIO_PENDIENE_FACTURANTE.Mensaje
                                    FROM ENVIO_PENDIENE_FACTURANTE 
                                   inner join Documento on documento.ID_Documento = ENVIO_PENDIENE_FACTURANTE.ID_DOCUMENTO
                                   WHERE ENVIO_PENDIENE_FACTURANTE.Estado=@Estado
                                    and (Documento.ID_Sucursal_Emision=@ID_SUCURSAL OR 1=2)";

                // Plain text replacement of the literal 1=2 in the query.
                if (includeOtherSucursales)
                    sqlCmd2.CommandText = sqlCmd2.CommandText.Replace("1=2", "Documento.Fecha_Documento< GETDATE() -1");

                sqlCmd2.Parameters.AddWithValue("@ID_SUCURSAL", posiPoint.IDSucursal);
                sqlCmd2.Parameters.AddWithValue("@Estado", (int)EstadoCFE.NoEnviado);

                List<ENVIO_PENDIENE_FACTURANTE> docs = new List<ENVIO_PENDIENE_FACTURANTE>();
                using (SqlDataReader sqlReader2 = sqlCmd2.ExecuteReader())
                {
                    while (sqlReader2.Read())
                    {
                        Int64 ID_Documento = sqlReader2.IsDBNull(0) ? 0 : sqlReader2.GetInt64(0);
                        String XMLGenerado = sqlReader2.IsDBNull(1) ? "" : sqlReader2.GetString(1);
                        Int32 estado = sqlReader2.IsDBNull(2) ? 0 : sqlReader2.GetInt32(2);
                        String mensaje = sqlReader2.IsDBNull(3) ? "" : sqlReader2.GetString(3);

                        ENVIO_PENDIENE_FACTURANTE doc = new ENVIO_PENDIENE_FACTURANTE() { ID_Documento = ID_Documento, JSON = XMLGenerado, Estado = estado, Mensaje = mensaje };
                        docs.Add(doc);
                    }

                    return docs;
                }
            }
        }


        /// <summary>
        /// Stores the API's contingency counters for the four kinds (standard or ballot, basic or
        /// devolution) and ignores other kinds in lastNumbers. Prefix and both authorization
        /// periods come from contingencyPos and are repeated on every row. Next-period columns are
        /// written as NULL when nextPeriod is absent. Period dates are parsed with DateTime.Parse
        /// in the current culture.
        /// </summary>
        private void SaveLastNumberCAEA(ContingencyPos contingencyPos, long idSucursal, int posNumero)
        {
            int[] doctTypes = { (int)IPoint.Commons.Utils.DocumentType.StandardDocument, (int)IPoint.Commons.Utils.DocumentType.BallotDocument };
            int[] generaldoctTypes = { (int)GeneralDocumentType.BasicalDocument, (int)GeneralDocumentType.DevolutionDocument };

            var lstUpdateCAEA = contingencyPos.lastNumbers;
            lstUpdateCAEA = lstUpdateCAEA.Where(x => doctTypes.Contains(x.documentType) && generaldoctTypes.Contains(x.generalType)).ToList();

            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {

                // Rows are keyed by POSId, DocumentType and GeneralType. ID_Sucursal is written
                // only by the INSERT.
                string query = "IF NOT EXISTS(SELECT 1 FROM Facturante_Contingency_Data WHERE POSId = @POSId AND DocumentType = @DocumentType AND GeneralType = @GeneralType) " +
                                "INSERT INTO Facturante_Contingency_Data " +
                                "(POSId, ID_Sucursal,DocumentType,GeneralType,Prefix,LastNumber,AuthorizationCode_Current,ValidFrom_Current,ValidThru_Current,AuthorizationCode_Next,ValidFrom_Next,ValidThru_Next) VALUES (@POSId,@ID_Sucursal,@DocumentType,@GeneralType,@Prefix,@LastNumber,@AuthorizationCode_Current,@ValidFrom_Current,@ValidThru_Current,@AuthorizationCode_Next,@ValidFrom_Next,@ValidThru_Next)" +
                                "UPDATE Facturante_Contingency_Data SET Prefix = @Prefix, LastNumber=@LastNumber, AuthorizationCode_Current=@AuthorizationCode_Current, ValidFrom_Current=@ValidFrom_Current, ValidThru_Current=@ValidThru_Current, AuthorizationCode_Next=@AuthorizationCode_Next, ValidFrom_Next=@ValidFrom_Next, ValidThru_Next=@ValidThru_Next, Fecha_Modificacion=GETDATE()  WHERE  POSId = @POSId AND DocumentType = @DocumentType AND GeneralType = @GeneralType";

                foreach (var lastNumber in lstUpdateCAEA)
                {
                    using (SqlCommand sqlCmd = new SqlCommand(query, sqlCon))
                    {

                        sqlCmd.Parameters.AddWithValue("@POSId", posNumero);
                        sqlCmd.Parameters.AddWithValue("@ID_Sucursal", idSucursal);
                        sqlCmd.Parameters.AddWithValue("@DocumentType", lastNumber.documentType);
                        sqlCmd.Parameters.AddWithValue("@GeneralType", lastNumber.generalType);
                        sqlCmd.Parameters.AddWithValue("@Prefix", contingencyPos.prefix);
                        sqlCmd.Parameters.AddWithValue("@LastNumber", lastNumber.lastNumber);
                        sqlCmd.Parameters.AddWithValue("@AuthorizationCode_Current", contingencyPos.currentPeriod.authorizationCode);
                        sqlCmd.Parameters.AddWithValue("@ValidFrom_Current", DateTime.Parse(contingencyPos.currentPeriod.validFrom));
                        sqlCmd.Parameters.AddWithValue("@ValidThru_Current", DateTime.Parse(contingencyPos.currentPeriod.validThru));
                        sqlCmd.Parameters.AddWithValue("@AuthorizationCode_Next", contingencyPos.nextPeriod==null ? (object)DBNull.Value : contingencyPos.nextPeriod.authorizationCode);
                        sqlCmd.Parameters.AddWithValue("@ValidFrom_Next", contingencyPos.nextPeriod != null ? (object)DateTime.Parse(contingencyPos.nextPeriod.validFrom) : (object)DBNull.Value);
                        sqlCmd.Parameters.AddWithValue("@ValidThru_Next", contingencyPos.nextPeriod != null ? (object)DateTime.Parse(contingencyPos.nextPeriod.validThru) : (object)DBNull.Value);


                        // One connection is reused across iterations, so it is opened and closed
                        // around each command.
                        sqlCon.Open();
                        sqlCmd.ExecuteNonQuery();
                        sqlCon.Close();
                        
                    }
                }

            }



        }

        /// <summary>
        /// Writes the counter cached by InitDataCAEA plus one for its kind, so a cached 182 stores
        /// 183. It uses the cached value and does not re-read the row.
        /// </summary>
        private void IncrementNumberCAEA(ContingencyDetail lastNumberCAEA, long idSucursal, int posNumero)
        {
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                string query = "UPDATE Facturante_Contingency_Data SET LastNumber=@LastNumber, Fecha_Modificacion=GETDATE()  WHERE  POSId = @POSId AND DocumentType = @DocumentType AND GeneralType = @GeneralType";

                using (SqlCommand sqlCmd = new SqlCommand(query, sqlCon))
                {
                    sqlCmd.Parameters.AddWithValue("@POSId", posNumero);
                    sqlCmd.Parameters.AddWithValue("@LastNumber", lastNumberCAEA.lastNumber + 1);
                    sqlCmd.Parameters.AddWithValue("@DocumentType", lastNumberCAEA.documentType);
                    sqlCmd.Parameters.AddWithValue("@GeneralType", lastNumberCAEA.generalDocumentType);

                    sqlCon.Open();
                    sqlCmd.ExecuteNonQuery();

                    
                }
            }
        }


        /// <summary>
        /// Lowers the counter by one only while it still equals lastNumber. Only the most recently
        /// taken number can be given back, and a stale number matches no row.
        /// </summary>
        private void DecrementNumberCAEA(int documentType,int generalDocumentType, int posNumero, int lastNumber)
        {
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                string query = "UPDATE Facturante_Contingency_Data SET LastNumber= LastNumber -1, Fecha_Modificacion=GETDATE()  WHERE  POSId = @POSId AND DocumentType = @DocumentType AND GeneralType = @GeneralType AND LastNumber = @LastNumber";

                using (SqlCommand sqlCmd = new SqlCommand(query, sqlCon))
                {
                    sqlCmd.Parameters.AddWithValue("@POSId", posNumero);
                    sqlCmd.Parameters.AddWithValue("@LastNumber", lastNumber);
                    sqlCmd.Parameters.AddWithValue("@DocumentType", documentType);
                    sqlCmd.Parameters.AddWithValue("@GeneralType", generalDocumentType);

                    sqlCon.Open();
                    sqlCmd.ExecuteNonQuery();


                }
            }
        }

        /// <summary>
        /// No per-installation CAE ranges are used by this signer.
        /// </summary>
        public bool FirmadorRangoCAEsPorInstalacion()
        {
            return false;
        }

        /// <summary>
        /// Nothing is marked locally, so the call does nothing.
        /// </summary>
        public void MarcarFacturaParaNoFirmar(Int64 iD)
        {
            return;
        }

        /// <summary>
        /// Documents flagged TipoDocumentoEsDevolucion are devolution documents. Everything else is
        /// basic.
        /// </summary>
        private int GetDocumentGeneralType(FacturaSelectionData factura)
        {
            return factura.TipoDocumentoEsDevolucion ? (int)GeneralDocumentType.DevolutionDocument : (int)GeneralDocumentType.BasicalDocument;
        }

        /// <summary>
        /// A customer with a tax registration number gets the standard document type. Without one,
        /// the ballot type is used.
        /// </summary>
        private int GetDocumentType(FacturaSelectionData factura)
        {
            return StringUtils.IsNullOrEmpty(factura.NumRegImpositivo) ? (int)IPoint.Commons.Utils.DocumentType.BallotDocument : (int)IPoint.Commons.Utils.DocumentType.StandardDocument;
        }

        /// <summary>
        /// Formats a letter code, the prefix and the number. For example, a standard devolution
        /// with prefix "0005" and number 183 gives "NCA 0005-183". Any other combination throws.
        /// </summary>
        private string ConvertToFullNumber(string prefix, long lastNumber, int documentType, int generalDocumentType)
        {
            if (documentType == (int)IPoint.Commons.Utils.DocumentType.StandardDocument && generalDocumentType == (int)GeneralDocumentType.BasicalDocument)
                return StringUtils.FormatString("FA {0}-{1}", prefix, lastNumber);
            else if (documentType == (int)IPoint.Commons.Utils.DocumentType.StandardDocument && generalDocumentType == (int)GeneralDocumentType.DevolutionDocument)
                return StringUtils.FormatString("NCA {0}-{1}", prefix, lastNumber);
            else if (documentType == (int)IPoint.Commons.Utils.DocumentType.BallotDocument && generalDocumentType == (int)GeneralDocumentType.BasicalDocument)
                return StringUtils.FormatString("FB {0}-{1}", prefix, lastNumber);
            else if (documentType == (int)IPoint.Commons.Utils.DocumentType.BallotDocument && generalDocumentType == (int)GeneralDocumentType.DevolutionDocument)
                return StringUtils.FormatString("NCB {0}-{1}", prefix, lastNumber);
            else
                throw new BusinessException("La serie y/o número de CAEA no estan cargados", IPoint.Commons.Exceptions.ExceptionType.ERROR);
        }

        /// <summary>
        /// Maps a CFE type to the POS that issues it: the four online types to POS_CAE and the four
        /// contingency types to POS_CAEA. Any other value throws.
        /// </summary>
        private string GetPOSFacturaAnulacion(int tipoDocCFE)
        {
            switch (tipoDocCFE)
            {
                case (int)TipoCFE.eFactura:
                    return POS_CAE;
                case (int)TipoCFE.eNotaCredito:
                    return POS_CAE;
                case (int)TipoCFE.BoletaVenta:
                    return POS_CAE;
                case (int)TipoCFE.NCreditoBoleta:
                    return POS_CAE;
                case (int)TipoCFE.eFacturaContingencia:
                    return POS_CAEA;
                case (int)TipoCFE.eNotaCreditoContingencia:
                    return POS_CAEA;
                case (int)TipoCFE.BoletaVentaContingencia:
                    return POS_CAEA;
                case (int)TipoCFE.NCreditoBoletaContingencia:
                    return POS_CAEA;
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString("Tipo de CFE {0} no esperado", tipoDocCFE));
            }
        }

        /// <summary>
        /// Loads every counter row for the POS into ContingencyDetail objects. Columns are read as
        /// Int64, so they must be bigint, and are narrowed with Convert.ToInt32, which throws on
        /// overflow. The local list shares the field's name, and InitDataCAEA assigns the result to
        /// the field.
        /// </summary>
        private List<ContingencyDetail> GetLastNumberCAEA(int posNumero)
        {
            LogHelper.LogFacturacionMessage("Facturante: GetLastNumberCAEA");
            List<ContingencyDetail> lstLastCAEA = new List<ContingencyDetail>();
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                sqlCon.Open();
                SqlCommand sqlCmd = sqlCon.CreateCommand();
                sqlCmd.CommandText = "SELECT LastNumber,DocumentType,GeneralType FROM Facturante_Contingency_Data WHERE  POSId = @POSId";

                sqlCmd.Parameters.AddWithValue("@POSId", posNumero);

                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        Int64 lastNumber = sqlReader.IsDBNull(0) ? 0 : sqlReader.GetInt64(0);
                        Int64 documentType = sqlReader.IsDBNull(1) ? 0 : sqlReader.GetInt64(1);
                        Int64 documentGeneralType = sqlReader.IsDBNull(2) ? 0 : sqlReader.GetInt64(2);
                        var data = new ContingencyDetail { lastNumber = Convert.ToInt32(lastNumber), documentType = Convert.ToInt32(documentType), generalDocumentType = Convert.ToInt32(documentGeneralType) };
                        lstLastCAEA.Add(data);
                    }
                    LogHelper.LogFacturacionMessage($"Facturante: Fin GetLastNumberCAEA: {lstLastCAEA}");
                    return lstLastCAEA;
                }
            }
        }

        /// <summary>
        /// Reads the single row for one POS and document kind, or returns null when there is none.
        /// The current-period dates are read without a null check, so those columns must be filled.
        /// Next-period values become null when absent.
        /// </summary>
        private AuthotizationDataCAEA GetAuthotizationDataCAEA(int documentType, int generalDocumentType,int posNumero)
        {
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                sqlCon.Open();
                SqlCommand sqlCmd = sqlCon.CreateCommand();
                sqlCmd.CommandText = "SELECT Prefix,LastNumber,AuthorizationCode_Current,ValidFrom_Current,ValidThru_Current,AuthorizationCode_Next,ValidFrom_Next,ValidThru_Next FROM Facturante_Contingency_Data WHERE  POSId = @POSId AND DocumentType = @DocumentType AND GeneralType = @GeneralType";

                sqlCmd.Parameters.AddWithValue("@POSId", posNumero);
                sqlCmd.Parameters.AddWithValue("@DocumentType", documentType);
                sqlCmd.Parameters.AddWithValue("@GeneralType", generalDocumentType);

                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                {
                    if (sqlReader.Read())
                    {
                        var Prefix = sqlReader.IsDBNull(0) ? null : sqlReader.GetString(0);
                        var LastNumber = sqlReader.IsDBNull(1) ? 0 : sqlReader.GetInt64(1);

                        var authorizationCodeCurrent = sqlReader.IsDBNull(2) ? null : sqlReader.GetString(2);
                        var validFromCurrent = sqlReader.GetDateTime(3);
                        var validFromThruCurrent = sqlReader.GetDateTime(4);

                        var authorizationCodeNext = sqlReader.IsDBNull(5) ? null : sqlReader.GetString(5);
                        var validFromNext = sqlReader.IsDBNull(6) ? (DateTime?)null : sqlReader.GetDateTime(6);
                        var validFromThruNext = sqlReader.IsDBNull(7) ? (DateTime?)null : sqlReader.GetDateTime(7);

                        return new AuthotizationDataCAEA { Prefix = Prefix, LastNumber = LastNumber, authorizationCodeCurrent = authorizationCodeCurrent, validFromCurrent = validFromCurrent, validFromThruCurrent = validFromThruCurrent, authorizationCodeNext = authorizationCodeNext, validFromNext = validFromNext, validFromThruNext = validFromThruNext };
                    }
                    else
                        return null;
                }
            }    
        }


        /// <summary>
        /// Body of the token request, serialized as Username, Password and CountryId.
        /// </summary>
        public class AuthFacturante
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public int CountryId { get; set; }
        }
        #region FacturanteTrae
        /// <summary>
        /// Detail of a request. For contingency, CreateAndSaveDocumentCAEA changes pos,
        /// fiscalAuthorizationCode, authorizedNumber and contingencyReason. Online requests send
        /// authorizedNumber 0 and leave the code and reason null.
        /// </summary>
        public class Detail
        {
            public int pos { get; set; }
            public List<DatesDocument> Dates { get; set; }
            public string fiscalAuthorizationCode { get; set; }
            public int authorizedNumber { get; set; }
            public string contingencyReason { get; set; }
            public string comments { get; set; }
            public List<SellCondition> sellCondition { get; set; }
        }

        /// <summary>
        /// One payment-condition entry. CreateRequestFirma always sends an empty list of these.
        /// </summary>
        public class SellCondition
        {
            public int ConditionType { get; set; }
            public double Amount { get; set; }
            public int? Installments { get; set; }
        }

        /// <summary>
        /// Set only when the customer has a valid email, requesting delivery by email.
        /// </summary>
        public class Settings
        {
            public DeliveryDetails deliveryDetails { get; set; }
        }

        public class DeliveryDetails
        {
            public List<MethodDelivery> Method { get; set; }
        }

        //Method
        public class MethodDelivery
        {
            public int DeliveryMethod { get; set; }
        }


        /// <summary>
        /// One Facturante_Contingency_Data row as read by GetAuthotizationDataCAEA. The
        /// validFromThru fields are the period end dates, and the Next fields are null when no next
        /// period was stored.
        /// </summary>
        public class AuthotizationDataCAEA
        {
            public string Prefix { get; set; }
            public Int64 LastNumber { get; set; }

            public string authorizationCodeCurrent { get; set; }
            public DateTime validFromCurrent { get; set; }
            public DateTime validFromThruCurrent { get; set; }

            public string authorizationCodeNext { get; set; }
            public DateTime? validFromNext { get; set; }
            public DateTime? validFromThruNext { get; set; }
        }

        /// <summary>
        /// DateTime holds a formatted string (yyyy/MM/dd for the issue date), not a
        /// System.DateTime.
        /// </summary>
        public class DatesDocument
        {
            public int DateType { get; set; }
            public string DateTime { get; set; }
        }

        public class MailReceiver
        {
            public String Mail { get; set; }
            public Int32 RoleId { get; set; }
        }

        public class Receiver
        {
            //1 RUT
            public int documentType { get; set; }
            /// <summary>
            /// Holds the RUT without dashes, or the customer's document number when there is no
            /// RUT.
            /// </summary>
            public string documentNumber { get; set; }
            public string businessName { get; set; }
            public int taxTreatment { get; set; }
            public List<MailReceiver> Mails { get; set; }
        }

        /// <summary>
        /// A discount or increase on one item or on the whole document. Every place in
        /// CreateRequestFirma sends a non-negative Amount, and Type carries the direction.
        /// </summary>
        public class Modifications
        {
            public string Reason { get; set; }
            public double Amount { get; set; }
            public int AmountType { get; set; }
            public int Type { get; set; }
        }

        /// <summary>
        /// Extra tax on the document. CreateRequestFirma uses it only for internal tax.
        /// </summary>
        public class Tribute
        {
            public int tributeId { get; set; }
            public double amount { get; set; }
            public double amountAffected { get; set; }
            public int amountType { get; set; }
            public String comment { get; set; }
            
        }

        /// <summary>
        /// Request header. Null members such as settings, receiver and address are still written as
        /// JSON nulls under Newtonsoft's default settings.
        /// </summary>
        public class Header
        {
            public int documentType { get; set; }
            public int documentGeneralType { get; set; }
            public Detail detail { get; set; }
            public Settings settings { get; set; }
            public Receiver receiver { get; set; }
            public Address address { get; set; }
            public List<Identification> identification { get; set; }
            public List<OtherAssociation> otherAssociations { get; set; }
            public List<FiscalAssociation> fiscalAssociations { get; set; }
            public List<Modifications> modifications { get; set; }
            public List<Tribute> tributes { get; set; }
        }
        /// <summary>
        /// Links the API document to the local document, whose ID goes in Code.
        /// </summary>
        public class Identification
        {
            public int ExternalSoftwareId { get; set; }
            public string Code { get; set; }
            public bool Primary { get; set; }
        }

        /// <summary>
        /// priceType is null for normal items and marks a VAT-inclusive price for voucher and
        /// surcharge items.
        /// </summary>
        public class Price
        {
            public double unitprice { get; set; }
            public int? priceType { get; set; }
        }

        /// <summary>
        /// quantity is an int, so fractional invoice quantities are rounded when items are built.
        /// </summary>
        public class Item
        {
            public int quantity { get; set; }
            public string description { get; set; }
            public Price price { get; set; }
            public int vat { get; set; }
            public Code code { get; set; }
            public List<Modifications> modifications { get; set; }
        }

        public class Code
        {
            public string code { get; set; }
            public int codeType { get; set; }
        }

        /// <summary>
        /// Top-level request. A list of these is what gets posted and stored in XML_GENERADO, and
        /// GetNumeroCAEAPendiente deserializes it back.
        /// </summary>
        public class RequestFirma
        {
            public Header header { get; set; }
            public List<Item> items { get; set; }
            public List<ContingencyDetail> contingencyDetail { get; set; }
        }

        /// <summary>
        /// Counter per document kind. GetLastNumberCAEA builds it from the database, and every
        /// request carries the full list.
        /// </summary>
        public class ContingencyDetail
        {
            public int documentType { get; set; }
            public int generalDocumentType { get; set; }
            public int lastNumber { get; set; }
        }

        public class Identifications
        {
            public int internalId { get; set; }
            public object externalId { get; set; }
        }

        public class Attribute
        {
            public String attribute { get; set; }
            public String value { get; set; }
        }

        public class OtherAssociation
        {
            public int TypeId { get; set; }
            public string Name { get; set; }
            public string Reason { get; set; }
            public List<Attribute> Attributes { get; set; }
        }

        public class FiscalAssociation
        {
            public int PosPrefix { get; set; }
            public int GeneralDocumentType { get; set; }
            public int DocumentType { get; set; }
            public int Number { get; set; }
        }

        public class Address
        {
            public string Street { get; set; }
            public string City { get; set; }
            public string State { get; set; }
        }
        #endregion
        /// <summary>
        /// Document state in an API reply. ConvertToIPointEstado converts its id.
        /// </summary>
        public class State
        {
            public int id { get; set; }
            public string state { get; set; }
        }

        public class FiscalData
        {
            public string fiscalAuthorizationMode { get; set; }

            //formato: FA A 2-182
            // A:serie, 2:pos, 182:numero
            public string fullNumber { get; set; }

            public string nationalAuthorizationCode { get; set; }

            public string nationalAuthorizationCodeExpires { get; set; }


            public string governmentMessage { get; set; }

            /// <summary>
            /// Takes the text before the first dash, then its second space-separated word, so "FA
            /// 0005-183" gives "0005". It throws when fullNumber is null or has no space before the
            /// dash.
            /// </summary>
            public string Serie
            {
                get
                {
                    return fullNumber.Split('-')[0].Split(' ')[1];
                }
            }
            /// <summary>
            /// Text after the first dash, so "FA 0005-183" gives "183".
            /// </summary>
            public string Numero
            {
                get
                {
                    return fullNumber.Split('-')[1];
                }
            }

        }

        /// <summary>
        /// fiscalQrUrl becomes RetornoFirmaFactura.URL_QR. In contingency it is the locally built
        /// QR link, and the other two URLs are null.
        /// </summary>
        public class AccessData
        {
            public string pdfUrl { get; set; }
            public string qrUrl { get; set; }

            public string fiscalQrUrl { get; set; }
        }

        public class ImportResult
        {
            public Object result { get; set; }
            public string comment { get; set; }
        }

        /// <summary>
        /// Counter as returned by the API. generalType is stored in the GeneralType column by
        /// SaveLastNumberCAEA.
        /// </summary>
        public class LastNumber
        {
            public int generalType { get; set; }
            public int documentType { get; set; }
            public int lastNumber { get; set; }
        }

        public class YourNumber
        {
            public int generalType { get; set; }
            public int documentType { get; set; }
            public int lastNumber { get; set; }
        }

        /// <summary>
        /// Contingency data for one POS in an API reply: the prefix, the current and optional next
        /// authorization periods, and the last numbers per document kind.
        /// </summary>
        public class ContingencyPos
        {
            public int id { get; set; }
            public string prefix { get; set; }
            public PeriodAuthotizationCode nextPeriod { get; set; }
            public PeriodAuthotizationCode currentPeriod { get; set; }
            public List<LastNumber> lastNumbers { get; set; }
            public List<YourNumber> yourNumbers { get; set; }
            public String comment { get; set; }
        }

        /// <summary>
        /// Dates arrive as strings and are parsed with DateTime.Parse when saved.
        /// </summary>
        public class PeriodAuthotizationCode
        {
            public String authorizationCode { get; set; }
            public String validFrom { get; set; }
            public String validThru { get; set; }
        }


        public class ContingencyDetailResponse
        {
            public Int32 posId { get; set; }
            public String prefix { get; set; }

            public ContingencyPos contingencyPos { get; set; }

        }

        /// <summary>
        /// Only the first contingencyDetail entry is used, in FirmarFacturaFacturante.
        /// </summary>
        public class ContingencyData
        {
            public String comment { get; set; }
            public Decimal percentage { get; set; }
            public List<ContingencyDetailResponse> contingencyDetail { get; set; }


        }

        /// <summary>
        /// One signed document in an API reply. FirmarFactura reads state, fiscalData and
        /// accessData.
        /// </summary>
        public class Document
        {
            public Identifications identifications { get; set; }
            public State state { get; set; }
            public FiscalData fiscalData { get; set; }
            public AccessData accessData { get; set; }
            public ImportResult importResult { get; set; }

            public object dateTimes { get; set; }
            public double total { get; set; }
            public string comments { get; set; } // No se usa según el manual
        }

        /// <summary>
        /// Besides 1 and null, pendienteEnvio carries -99999 from RequestAPI to flag a document the
        /// API already holds.
        /// </summary>
        public class ResponseFirmaDocuments
        {
            //1 si la factura quedo guardada pendiente de envío
            public int? pendienteEnvio { get; set; }

            public List<Document> documents { get; set; }
            public ContingencyData contingencyData { get; set; }
        }


        /// <summary>
        /// Root of an API reply, which nests everything under response.
        /// </summary>
        public class Response
        {
            public ResponseFirmaDocuments response { get; set; }
        }

        /// <summary>
        /// One queued row. JSON comes from the XML_GENERADO column, and Estado holds an EstadoCFE
        /// value.
        /// </summary>
        public class ENVIO_PENDIENE_FACTURANTE
        {
            public Int64 ID_Documento { get; set; }
            public String JSON { get; set; }
            public Int32 Estado { get; set; }
            public String Mensaje { get; set; }
        }

        public class LastNumberCAEA
        {
            public Int64 lastNumber { get; set; }
            public Int32 documentType { get; set; }
            public int generalDocumentType { get; set; }
        }


        #region converter


        /// <summary>
        /// Registered, AwaitingApproval and Authorized all map to Creado, and Rejected maps to
        /// Anulado. Any other id throws.
        /// </summary>
        EstadoCFE ConvertToIPointEstado(int estadoCFE)
        {
            switch (estadoCFE)
            {
                case (int)EstadoFacturante.Registered:
                    return EstadoCFE.Creado;
                case (int)EstadoFacturante.AwaitingApproval:
                    return EstadoCFE.Creado;
                case (int)EstadoFacturante.Authorized:
                    return EstadoCFE.Creado;
                case (int)EstadoFacturante.Rejected:
                    return EstadoCFE.Anulado;
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString("Estado {0} no esperado por lo que no se puede covertir a iPoint", estadoCFE));
            }          
        }

        /// <summary>
        /// A non-blank CUIT wins and selects RUT. Otherwise the identity document type is mapped,
        /// and an unmapped type throws.
        /// </summary>
        int ConvertTipoDocumentoCliente(long? tipoDocCliente, String CUIT)
        {
            if (!StringUtils.IsNullOrWhiteSpace(CUIT)) return (int)DocumentType.RUT;

            switch (tipoDocCliente)
            {
                case (int)TipoDocIdentidad.CédulaRUC:
                    return (int)DocumentType.ID;
                case (int)TipoDocIdentidad.DNI:
                    return (int)DocumentType.DNI;
                case (int)TipoDocIdentidad.Pasaporte:
                    return (int)DocumentType.Passport;
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString("Tipo de Documento {0} no esperado por lo que no se puede covertir a Facturante", tipoDocCliente.Value));
            }
            
        }



        /// <summary>
        /// Maps a VAT percentage by exact double match on 0, 2.5, 5, 10.5, 21 and 27. Any other
        /// value throws, including 20.99 produced by arithmetic. A zero-rate line whose text
        /// contains REDONDEO, in any case, is sent as non-taxed instead.
        /// </summary>
        int ConvertImpuestoToVAT(string textoLinea, double impuestoTasa)
        {
            if (textoLinea != null && textoLinea.ToUpper().Contains("REDONDEO") && impuestoTasa == 0) { return (int)Vat.NonTaxedAndNotPayable; }

            switch (impuestoTasa)
            {
                case 0:
                    return (int)Vat.PuedeSolicitarIVAMinimo;
                case 2.5:
                    return (int)Vat.Reduced1Rate;
                case 5:
                    return (int)Vat.Reduced2Rate;
                case 10.5:
                    return (int)Vat.Minimum;
                case 21:
                    return (int)Vat.Basic;
                case 27:
                    return (int)Vat.AdditionalTax;
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString("Tipo de Impuesto {0} no esperado por lo que no se puede covertir a Facturante", impuestoTasa));
            }
        }

        /// <summary>
        /// Receiver document type to the QR's receiver-type code. -1 means no receiver, as passed
        /// by CreateAndSaveDocumentCAEA. Unmapped types throw.
        /// </summary>
        string ConvertDocumentTypeToTipoDocRecAFIP( int documentType)
        {
            switch (documentType)
            {
                case (int)DocumentType.RUT:
                    return "80";
                case (int)DocumentType.ID:
                    return "91"; 
                case (int)DocumentType.Passport:
                    return "94";
                case (int)DocumentType.DNI:
                    return "96";
                case -1://NO Received
                    return "99";
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString("DocumentType en Receiver {0} no esperado por lo que no se puede covertir a AFIP", documentType));
            }
        }
        /// <summary>
        /// Currency code to the QR currency code. UYU and ARS map to the same value, and any other
        /// code throws.
        /// </summary>
        string ConvertCodigoMonedaToMonedaAFIP(string codigoMoneda)
        {
            switch (codigoMoneda)
            {
                case "UYU":
                    return "PES";
                case "ARS":
                    return "PES";
                case "USD":
                    return "DOL";
                case "EUR":
                    return "060";
                default:
                    throw new ErrorDeProgramacionException(StringUtils.FormatString("Código de Moneda {0} no esperado por lo que no se puede covertir a AFIP", codigoMoneda));
            }
        }

        /// <summary>
        /// QR document-type code for the four kinds, or null for any other combination.
        /// </summary>
        string ConvertDocumentTypeToTipoComprobanteAFIP(int documentType, int generalDocumentType)
        {
            if (documentType == (int)IPoint.Commons.Utils.DocumentType.StandardDocument && generalDocumentType == (int)GeneralDocumentType.BasicalDocument)
                return "1"; //FA
            else if (documentType == (int)IPoint.Commons.Utils.DocumentType.StandardDocument && generalDocumentType == (int)GeneralDocumentType.DevolutionDocument)
                return "3";//NCA
            else if (documentType == (int)IPoint.Commons.Utils.DocumentType.BallotDocument && generalDocumentType == (int)GeneralDocumentType.BasicalDocument)
                return "6";//FB
            else if (documentType == (int)IPoint.Commons.Utils.DocumentType.BallotDocument && generalDocumentType == (int)GeneralDocumentType.DevolutionDocument)
                return "8";//NCB
            else
                return null;
        }

        /// <summary>
        /// Encodes the text as UTF-8 bytes, then as standard Base64 with padding. For example, "{}"
        /// gives "e30=".
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        #endregion

        /// <summary>
        /// Tells callers that GetSiguienteNumeroCFE does not provide numbers.
        /// </summary>
        public bool ImplementsGetSiguienteNumeroCFE()
        {
            return false;
        }

        /// <summary>
        /// Runs the public MostrarAlertaCAEs for its callback message, ignores its result, and
        /// returns null for the interface's EstadoCAE list.
        /// </summary>
        List<EstadoCAE> IFirmadorElectronico.MostrarAlertaCAEs(Action<string> ReplicationStatusCallBack)
        {
            MostrarAlertaCAEs(ReplicationStatusCallBack);
            return null;
        }

        /// <summary>
        /// No CAE table is kept by this signer, so it returns null.
        /// </summary>
        public DataTable GetCAEs()
        {
            return null;
        }

        /// <summary>
        /// No certificate table is kept by this signer, so it returns null.
        /// </summary>
        public DataTable GetCertificadosElectronicos()
        {
            return null;
        }

        /// <summary>
        /// CAE state is not tracked here, so it returns null.
        /// </summary>
        public List<EstadoCAE> GetEstadoCAEs()
        {
            return null;
        }


        /// <summary>
        /// Counts every NoEnviado row in the queue table, with no branch filter, unlike the resend
        /// query.
        /// </summary>
        public Int32 GetCantidadFacturasPendientes(Action<String> ReplicationStatusCallBack = null, Boolean mostrarInfoEmpresa = false)
        {
            try
            {
                using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
                {
                    sqlCon.Open();
                    SqlCommand sqlCmd2 = sqlCon.CreateCommand();
                    sqlCmd2.CommandText = "SELECT count(*) from ENVIO_PENDIENE_FACTURANTE where Estado=@Estado ";

                    sqlCmd2.Parameters.AddWithValue("@Estado", (int)EstadoCFE.NoEnviado);

                    Int32 cantidadPendienteEnvio = 0;
                    using (SqlDataReader sqlReader2 = sqlCmd2.ExecuteReader())
                    {
                        if (sqlReader2.Read())
                        {
                            cantidadPendienteEnvio = sqlReader2.IsDBNull(0) ? 0 : sqlReader2.GetInt32(0);
                        }

                        return cantidadPendienteEnvio;
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Marks a document created in two tables, through two separate connections and no shared
        /// transaction. The queue row changes only when its state differs. CFE_DATA is then
        /// updated. Queue rows are not deleted, and the state change alone drops them from the
        /// pending queries.
        /// </summary>
        public void UpdateEstadoFactura(Int64 idDocumento)
        {
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                sqlCon.Open();
                SqlCommand sqlCmd2 = sqlCon.CreateCommand();
                sqlCmd2.CommandText = "UPDATE  ENVIO_PENDIENE_FACTURANTE SET Estado=@Estado where ID_DOCUMENTO=@ID_DOCUMENTO and Estado<>@Estado";
                sqlCmd2.Parameters.AddWithValue("@ID_DOCUMENTO", idDocumento);
                sqlCmd2.Parameters.AddWithValue("@Estado", (int)EstadoCFE.Creado);

                sqlCmd2.ExecuteNonQuery();
            }

            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                sqlCon.Open();
                SqlCommand sqlCmd2 = sqlCon.CreateCommand();
                sqlCmd2.CommandText = "UPDATE  CFE_DATA SET Estado=@Estado where ID_DOCUMENTO=@ID_DOCUMENTO";
                sqlCmd2.Parameters.AddWithValue("@ID_DOCUMENTO", idDocumento);
                sqlCmd2.Parameters.AddWithValue("@Estado", (int)EstadoCFE.Creado);
                sqlCmd2.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gives a name for each of the four kinds, for example "CAEA_NCB" for a ballot devolution,
        /// and null otherwise.
        /// </summary>
        private string ConvertDocumentTypeToNombre(int documentType, int generalDocumentType)
        {

            if (documentType == (int)IPoint.Commons.Utils.DocumentType.StandardDocument && generalDocumentType == (int)GeneralDocumentType.BasicalDocument)
                return "CAEA_FA";
            else if (documentType == (int)IPoint.Commons.Utils.DocumentType.StandardDocument && generalDocumentType == (int)GeneralDocumentType.DevolutionDocument)
                return "CAEA_NCA";
            else if (documentType == (int)IPoint.Commons.Utils.DocumentType.BallotDocument && generalDocumentType == (int)GeneralDocumentType.BasicalDocument)
                return "CAEA_FB";
            else if (documentType == (int)IPoint.Commons.Utils.DocumentType.BallotDocument && generalDocumentType == (int)GeneralDocumentType.DevolutionDocument)
                return "CAEA_NCB";
            return null;
        }

        /// <summary>
        /// State lookup is not supported here, so it returns null.
        /// </summary>
        public EstadoCFE? GetEstadoFactura(Int64 iD)
        {
            return null;
        }

        public string GetMailCliente(long idCliente)
        {
            if (idCliente == 0) return "";
            using (SqlConnection sqlCon = new SqlConnection(ConnectionString))
            {
                sqlCon.Open();
                SqlCommand sqlCmd2 = sqlCon.CreateCommand();
                sqlCmd2.CommandText = "SELECT Email from Cliente where ID_Cliente=@idCliente ";

                sqlCmd2.Parameters.AddWithValue("@idCliente", idCliente);


                string mailToSend = "";
                using (SqlDataReader sqlReader2 = sqlCmd2.ExecuteReader())
                {
                    if (sqlReader2.Read())
                    {
                        mailToSend = sqlReader2.IsDBNull(0) ? "" : sqlReader2.GetString(0);
                    }
                    try
                    {
                        if (mailToSend.ToUpper().Contains("Ñ")) return "";
                        if (mailToSend.EndsWith(".")) return "";
                        mailToSend = mailToSend.Replace(',', '.');
                        mailToSend = mailToSend.Replace("..", ".");
                        return mailToSend;
                    }
                    catch
                    {
                        return "";
                    }
                }
            }
        }
    }
}
