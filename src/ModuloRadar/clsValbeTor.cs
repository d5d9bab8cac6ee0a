/*
 * Sends radar passages through clsEnvioMw and keeps a disk queue for those that cannot go out at
 * once. The static enviaMw either sends at once or starts a background thread that tries once and,
 * on failure, writes the passage as a six-line .flu file in the OffLineMW folder. The instance
 * enviaMw rescans that folder until bSair is set, resending each file and deleting those that
 * succeed or cannot be read. addLog appends timestamped lines to a daily log file under the
 * pathJson setting and is used by all of these.
 */
using System;
using System.Net;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Configuration;
using System.Threading;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;


namespace ModuloRadar
{
    public class clsValbeTor
    {
        public delegate void ErroHandler(string ErroMsg);
        public event ErroHandler OnErroMW;

        /// <summary>
        /// The instance enviaMw calls Abort on it after its loop exits; a null reference or a
        /// failed abort there is swallowed.
        /// </summary>
        public Thread thEnvioD;
        /// <summary>
        /// Checked only at the top of the instance enviaMw loop, so setting it stops the loop after
        /// the current pass and its sleeps.
        /// </summary>
        public bool bSair = false;
        string _URL = "";
        public clsValbeTor(string sUrl)
        {
            _URL = sUrl;
        }
        /// <summary>
        /// Any exception, such as a log file held by another writer, is swallowed, so logging never
        /// throws to its caller.
        /// </summary>
        public static void addLog(string sMsg)
        {
            try
            {
                string NomeArq = "LogMw_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
                string pathLog = ConfigurationManager.AppSettings["pathJson"] + "\\Logs\\";
                if (!Directory.Exists(pathLog)) Directory.CreateDirectory(pathLog);
                pathLog = pathLog + NomeArq;

                // Pads the milliseconds to three digits: 7 becomes "0007", whose last three
                // characters are "007".
                string sMilliSec = "000" + DateTime.Now.Millisecond.ToString();
                sMilliSec = sMilliSec.Substring(sMilliSec.Length - 3, 3);

                string saida = string.Format("{0:HH:mm:ss}", DateTime.Now) + "." + sMilliSec + " - " + sMsg;

                //Grava log em txt
                using (StreamWriter sw = new StreamWriter(pathLog, true, System.Text.Encoding.Default))
                {
                    sw.WriteLine(saida);
                    sw.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Envia imagem para Sentry offline e delega ao thread de conexão
        /// </summary>
        /// <param name="sURL">URL do sentry</param>
        /// <param name="sCanal">Canal do Radar</param>
        /// <param name="sPlaca">Placa sem mascara</param>
        /// <param name="bImagem">byte[] jpeg</param>
        /// <param name="bEnviOnline">True Se deseja tentar enviar online, False, arquivado para envio posterior</param>
        /// <returns>true=processado</returns>
        public static bool enviaMw(string sURL, string sKey, byte[] bImagem, string sCanal, string sPlaca, DateTime DtHr, bool bEnviOnline,
                                   ref string sLog, ref HttpStatusCode code, string sFuso)
        {
            // Returns true when sLog is still empty at the end, so callers must pass in an empty
            // sLog; a non-empty or null one makes the result false even after a successful send.
            try
            {
                // A missing Debug or EnviOnline setting throws a NullReferenceException, which the
                // catch below reports through sLog.
                bool bDebug = ConfigurationManager.AppSettings["Debug"].ToString().ToLower() == "true";
                if (bDebug)
                {
                    addLog("Preparando Envio ->Placa: " + sPlaca);
                    addLog("Preparando Envio ->Hora : " + DtHr.ToString("yyyy -MM-dd HH:mm:ss"));
                }


                // The OffLineMW setting is the parent of the queue folder, which neither this
                // method nor gravaArquivo creates.
                string sPath = ConfigurationManager.AppSettings["OffLineMW"] + "\\OffLineMW\\";
                bool enviOnline = ConfigurationManager.AppSettings["EnviOnline"].ToLower() == "true";

                // The six fields, in the order key, time, Base64 image, plate, URL and channel,
                // are also the line layout of a .flu file that the instance enviaMw reads back.
                string[] sDados = new string[6];
                sDados[0] = sKey;
                // Milliseconds are kept so that Convert.ToDateTime restores the full time when the
                // file is read back.
                sDados[1] = DtHr.ToString("yyyy-MM-dd HH:mm:ss.fff");
                sDados[2] = Convert.ToBase64String(bImagem);

                //Placa sem a "HHH8888)
                sDados[3] = sPlaca;
                //Caminho da Sentry
                sDados[4] = sURL;
                sDados[5] = sCanal;

                DateTime MomentoAtual = DateTime.Now;
                // Adds the current millisecond as four digits, so 45 becomes "0045".
                string strMillisec = "0000" + MomentoAtual.Millisecond.ToString();
                strMillisec = strMillisec.Substring(strMillisec.Length - 4, 4);

                // The name begins with the capture time in year-first order, so sorting the file
                // paths orders the files by capture time.
                string sNome = sPath + "FluxoMw_" + DtHr.ToString("yyyy-MM-dd_HH_mm_ss_") + strMillisec + sCanal + "_" + sPlaca + ".flu";

                // The non-short-circuit | lets either flag force an immediate send; that path
                // never writes a .flu file, so a failed send is reported only through sLog and
                // code.
                if (bEnviOnline | enviOnline)
                {
                    clsEnvioMw objMw = new clsEnvioMw(sDados[4]);
                    objMw.bDebug = bDebug;
                    if (bDebug) addLog("Enviando...");
                    bool bRes = objMw.enviaImagens(sKey, sDados[3].Replace("HHH8888", ""), DtHr, bImagem, ref sLog, ref code, sFuso);
                    if (bDebug) addLog("Finalizado: " + (bRes ? "Ok" : "Erro"));
                }
                else
                {
                    // The thread tries the send once and queues the file only if it fails; code is
                    // set to OK before that outcome is known and sLog stays untouched, so this
                    // path reports success.
                    Thread thArqG = new Thread(() => gravaArquivo(sNome, sDados));
                    thArqG.Priority = ThreadPriority.Normal;
                    thArqG.IsBackground = true;
                    thArqG.Start();
                    code = System.Net.HttpStatusCode.OK;
                }

            }
            catch (Exception ex)
            {
                sLog = "Erro (OffLineMW) : " + ex.Message;
                addLog(sLog);
            }
            bool res = sLog == "";
            return res;
        }
        /// <summary>
        /// Rebuilds the time and image from the string fields, re-encodes the image as JPEG through
        /// System.Drawing, and sends it with the Fuso setting. Only when the send fails does it
        /// write sNome with the six fields, one per line. An image that cannot be decoded throws
        /// into the outer catch, which logs the file name, and no file is written.
        /// </summary>
        static void gravaArquivo(string sNome, string[] sLista)
        {
            try
            {
                string sKey = sLista[0];
                DateTime DtHr = Convert.ToDateTime(sLista[1]);
                byte[] bImagem = Convert.FromBase64String(sLista[2]);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (Image image = new Bitmap(new MemoryStream(bImagem)))
                        image.Save(ms, ImageFormat.Jpeg);
                    bImagem = ms.ToArray();

                    string sLog = "";
                    //Envia imagem sentry
                    clsEnvioMw objMw = new clsEnvioMw(sLista[4]);
                    HttpStatusCode code = 0;
                    string sFuso = ConfigurationManager.AppSettings["Fuso"].ToString();
                    bool bRes = objMw.enviaImagens(sKey, sLista[3].Replace("HHH8888", ""), DtHr, bImagem, ref sLog, ref code, sFuso);
                    if (!bRes)
                    {
                        addLog(sLog);
                        //Gravar dados em arquivo txt


                        StringBuilder arqDados = new StringBuilder();
                        arqDados.AppendLine(sLista[0]);
                        arqDados.AppendLine(sLista[1]);
                        arqDados.AppendLine(sLista[2]);
                        arqDados.AppendLine(sLista[3]);
                        arqDados.AppendLine(sLista[4]);
                        arqDados.AppendLine(sLista[5]);

                        try
                        {
                            // Deleting first removes any file of the same name; if the delete
                            // fails it is ignored, and WriteAllText overwrites the file anyway.
                            if (File.Exists(sNome)) File.Delete(sNome);
                        }
                        catch { }

                        File.WriteAllText(sNome, arqDados.ToString());
                    }
                    ms.Close();
                }
            }
            catch (Exception exa)
            {
                addLog("Erro (gravaArquivo): " + Path.GetFileName(sNome));
                addLog("Erro (gravaArquivo): " + exa.Message);
            }
        }

        /// <summary>
        /// Polls the queue folder until bSair is set and retries every .flu file once per pass.
        /// Files are 250 ms apart, and a pass in an existing folder ends with two 500 ms sleeps,
        /// one second in all; a missing folder is checked again every 500 ms. A sent file is
        /// deleted, while a failed one stays for the next pass.
        /// </summary>
        public void enviaMw()
        {
            string sPath = Path.Combine(ConfigurationManager.AppSettings["OffLineMW"], "OffLineMW");
            string sVlLog = "";
            string sFuso = ConfigurationManager.AppSettings["Fuso"].ToString();

            while (!bSair)
            {
                if (Directory.Exists(sPath))
                {
                    string[] fileList = Directory.GetFiles(sPath, "*.flu");
                    if (fileList != null && fileList.Length > 0)
                    {
                        Array.Sort(fileList);
                        for (int j = 0; j < fileList.Length; j++)
                        {
                            // Walks the sorted list backwards, so for names A, B and C it sends C,
                            // then B, then A, latest capture first.
                            string sArq = fileList[fileList.Length - (j + 1)];

                            try
                            {
                                // Checked again because the list is a snapshot taken before the
                                // loop started.
                                if (File.Exists(sArq))
                                {
                                    string[] sLista = File.ReadAllLines(sArq);
                                    string sKey = sLista[0];
                                    DateTime DtHr = Convert.ToDateTime(sLista[1]);
                                    byte[] bImagem = Convert.FromBase64String(sLista[2]);
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        try
                                        {
                                            using (Image image = new Bitmap(new MemoryStream(bImagem)))
                                                image.Save(ms, ImageFormat.Jpeg);
                                            bImagem = ms.ToArray();

                                            string sLog = "";
                                            addLog("#Enviando MWOff: " + sLista[3]);
                                            clsEnvioMw objMw = new clsEnvioMw(sLista[4]);
                                            HttpStatusCode code = 0;
                                            if (objMw.enviaImagens(sKey, sLista[3].Replace("HHH8888", ""), DtHr, bImagem, ref sLog, ref code, sFuso))
                                            {
                                                try
                                                {
                                                    File.Delete(sArq);
                                                }
                                                catch { }
                                                // Only the log text changes: an empty plate is shown
                                                // as XXX9999.
                                                if (sLista[3] == "") sLista[3] = "XXX9999";
                                                addLog("#Sucesso MWOff: " + sLista[3]);
                                            }
                                            else
                                            {
                                                // A failure message equal to the previous one is not
                                                // logged again, so a repeated error is logged once
                                                // until the message changes.
                                                if (sVlLog != sLog)
                                                {
                                                    addLog("Falha    : " + sLista[3]);
                                                    addLog(sArq);
                                                    addLog(sLog);
                                                }
                                                sVlLog = sLog;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // The stored image cannot be decoded, so the file is
                                            // dropped instead of being retried forever.
                                            try { File.Delete(sArq); }
                                            catch { }
                                            addLog("Erro (mem-enviaMw): " + ex.Message);
                                        }
                                        ms.Close();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    // Deletes a file that is truncated or whose fields cannot be
                                    // read back.
                                    if (ex is IndexOutOfRangeException || ex is FormatException) File.Delete(sArq);
                                }
                                catch
                                {
                                }
                                addLog("Erro (For-enviaMw): " + ex.Message);
                            }
                            Thread.Sleep(250);
                        }

                    }
                    Thread.Sleep(500);
                }
                Thread.Sleep(500);
            }
            try
            {
                // Runs only after bSair has ended the loop.
                thEnvioD.Abort();
            }
            catch { }
        }

    }
}
