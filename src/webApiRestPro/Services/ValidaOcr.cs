/*
 * Checks incoming JSON requests and stores plate and loop (laço) records in SQL Server or a local
 * plate store, writing the related images, debug dumps and logs to disk. The three query methods
 * share the `cmd` object: each one sets the connection string from the Servidor and Banco
 * settings, opens the connection, runs a procedure through `Exevalue`, and closes the connection
 * in `finally`. When Servidor is empty, `Valcmd` and `ValcmdV2` send the call to
 * `ClsPlacasSQLLight` instead, chosen by procedure name. `processaLaco` builds a quoted parameter
 * string with `sqlValor`, calls `regLaco`, and saves the image under the path the procedure
 * returns. It reports the outcome as JSON and as an HTTP status passed back by `ref`. The
 * `checaJson` methods return an empty string when their checks pass and otherwise build up error
 * text, while `checaLog` appends timestamped lines to a daily file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Principal;
using System.Configuration;
using System.Xml.Serialization;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace webApiRestPro.Services
{
    /// <summary>
    /// Every settings field below is read with `ToString()` when an instance is built, so a missing
    /// appSettings key makes the null indexer result throw `NullReferenceException` and no instance
    /// can be created.
    /// </summary>
    public class ValidaOcr
    {
        #region declaração das variaveis
        /// <summary>
        /// One DML helper is held for the whole instance and reused by `regLaco`, `Valcmd` and
        /// `ValcmdV2`. Each of them assigns `sqlConnectionString` again before `abreConn` and calls
        /// `fechaConn` in its `finally`, so no connection stays open between calls.
        /// </summary>
        webtnw.ClasseDml cmd = new webtnw.ClasseDml();

        /// <summary>
        /// Switch para pegar se afere pelo banco ou pelo sqlite local
        /// </summary>
        string sServidorSql = System.Configuration.ConfigurationManager.AppSettings["Servidor"].ToString();
        /// <summary>
        /// The Banco setting becomes the Initial Catalog of the connection string that the three
        /// query methods build.
        /// </summary>
        string sBancoSql = System.Configuration.ConfigurationManager.AppSettings["Banco"].ToString();
        /// <summary>
        /// This is the root folder for images. `gravaArquivo` adds a backslash before the file
        /// name, but `processaLaco` joins it straight to the procedure's returned path, so there
        /// the separator has to come from one of the two parts.
        /// </summary>
        string sPathImagens = System.Configuration.ConfigurationManager.AppSettings["PathImagens"].ToString();
        string sJdosha = System.Configuration.ConfigurationManager.AppSettings["Jdosha"].ToString();


        /// <summary>
        /// This flag is false until the constructor reads the Debug setting.
        /// </summary>
        bool bDebug = false;

        /// <summary>
        /// This GPS text is the default location segment in `gravaArquivo` file names, used when no
        /// latitude is given.
        /// </summary>
        string sGPS = System.Configuration.ConfigurationManager.AppSettings["GPS"].ToString();

        public ValidaOcr()
        {            
            // Only the text "true", in any letter case, turns debug on. A missing Debug key leaves
            // `AppSettings` returning null, so `ToLower` throws.
            bDebug = System.Configuration.ConfigurationManager.AppSettings["Debug"].ToLower() == "true";
           
        }
        /// <summary>
        /// Runs a loop-registration procedure on SQL Server and returns its single value as text.
        /// With an empty Servidor setting it skips the database and returns "", which
        /// `processaLaco` treats as a failure. Database errors come back as text starting "Erro BD:
        /// " rather than as exceptions.
        /// </summary>
        public string regLaco(string sProc, string sParam) {
            string sret = "";
            try
            {
                // There is no local fallback here, unlike `Valcmd`: an empty server name gives an
                // empty result.
                if (sServidorSql != "")
                {
                    cmd.sqlConnectionString = "Data Source=" + sServidorSql + ";Initial Catalog=" + sBancoSql + ";Persist Security Info=True;Password=<password>; User ID=<user>; Connection Timeout=360";
                    cmd.abreConn();
                    // `sParam` is passed as one string that already holds the quoted,
                    // comma-separated argument list built by the caller.
                    sret = cmd.Exevalue(sProc, sParam);

                }
            }
            catch (System.Exception ex)
            {
                // The exception becomes part of the result string, so callers must look for the
                // "Erro" prefix instead of catching.
                sret = "Erro BD: " + ex.Message;                
            }
            finally {
                // A failure while closing is swallowed, so the value or error text worked out
                // above is still returned.
                try {
                    cmd.fechaConn();
                }
                catch { };
            }
            return sret;
        }
        /// <summary>
        /// classe para pegar as informações de qual procedure e os parametros a chamar
        /// </summary>
        /// <param name="sProc"></param>
        /// <param name="sParam"></param>
        /// <returns></returns>
        public string Valcmd(string sProc, string sParam)
        {
            // The result stays "" unless a branch below sets it. In the local branch that happens
            // only for the three procedure names it knows.
            string sret = "";
            try
            {
               
                // A non-empty server name sends the call to SQL Server with the parameter string
                // unchanged.
                if (sServidorSql != "")
                {
                    cmd.sqlConnectionString = "Data Source=" + sServidorSql + ";Initial Catalog=" + sBancoSql + ";Persist Security Info=True;Password=<password>; User ID=<user>; Connection Timeout=360";
                    cmd.abreConn();
                    sret = cmd.Exevalue(sProc, sParam);

                }
                else
                {
                    // The local store gets the same SQL-style argument text with every apostrophe
                    // removed. For example, "'ABC1234'" reaches `ChecaPlacaVw` as "ABC1234". Any
                    // procedure name other than ValidaVeic, CadastraVeic or DeletaVeic leaves the
                    // result as "".
                    if (sProc == "ValidaVeic") sret = ClassPlacasSQLLight.ClsPlacasSQLLight.ChecaPlacaVw(sParam.Replace("'",""));
                    if (sProc == "CadastraVeic") sret = ClassPlacasSQLLight.ClsPlacasSQLLight.CadPlaca(sParam.Replace("'",""));
                    if (sProc == "DeletaVeic") sret = ClassPlacasSQLLight.ClsPlacasSQLLight.Delete(sParam.Replace("'", ""));
                }

                
            }
            catch (System.Exception ex)
            {
                sret = "Erro BD: " + ex.Message;
                
            }
            finally {
                try{
                cmd.fechaConn();
                }
                catch { };
            }
            return sret;
        }

        /// <summary>
        /// This variant takes the plate and the date as separate values instead of one quoted
        /// string. The date reaches only the local `ChecaPlacaVwV2`, and a procedure other than
        /// ValidaVeic in local mode returns "".
        /// </summary>
        public string ValcmdV2(string sProc, string sPlaca, string sData)
        {
            string sret = "";
            try
            {
                // In SQL Server mode the procedure checks the plate alone: the table holds only the
                // plates that AtualizaBancoDados loaded as valid now.
                if (sServidorSql != "")
                {
                    cmd.sqlConnectionString = "Data Source=" + sServidorSql + ";Initial Catalog=" + sBancoSql + ";Persist Security Info=True;Password=<password>; User ID=<user>; Connection Timeout=360";
                    cmd.abreConn();
                    // The object-array overload of `Exevalue` receives the plate as its only
                    // argument, with no quoting done here.
                    sret = cmd.Exevalue(sProc, new object[] { sPlaca });

                }
                else
                {
                    // Unlike `Valcmd`, the plate goes to the local store as it is, without
                    // removing apostrophes.
                    if (sProc == "ValidaVeic") sret = ClassPlacasSQLLight.ClsPlacasSQLLight.ChecaPlacaVwV2(sPlaca, sData);

                }


            }
            catch (System.Exception ex)
            {
                sret = "Erro BD: " + ex.Message;

            }
            finally
            {
                try
                {
                    cmd.fechaConn();
                }
                catch { };
            }
            return sret;
        }

        /// <summary>
        /// Grava arquivos de log e transferencia
        /// </summary>
        /// <param name="bImagem"></param>
        /// <param name="sIDOCulos"></param>
        /// <param name="sPlaca"></param>
        /// <param name="sLatitude"></param>
        /// <param name="sLongitude"></param>
        private void gravaArquivo(byte[] bImagem, string sIDOCulos, string sPlaca, string sLatitude = null, string sLongitude = null)
        {
            // A missing or blank plate is replaced with "HHH8888", so the file name always has a
            // plate segment.
            if (sPlaca == null || sPlaca.Trim() == "") sPlaca = "HHH8888";

            // `strMill` pads the milliseconds to four digits: 7 becomes "00007", which is cut to
            // "0007", and 123 becomes "0123". This method does not put it in the file name.
            DateTime d = System.DateTime.Now;
            string strMill = "0000" + d.Millisecond.ToString();
            strMill = strMill.Substring(strMill.Length - 4, 4);


            // Without coordinates, the configured GPS text is used as the location part of the
            // name.
            string sGPSLocal = sGPS;
            // Each coordinate becomes a 13-character file-name token. A minus sign becomes N,
            // commas and dots become underscores, non-negative values get a leading P, and the
            // text is zero-padded and cut to 13 characters. For example, "-23.550520" becomes
            // "N23_550520", then "N23_550520000". "12.5" becomes "P12_500000000".
            if (sLatitude != null && sLatitude != "")
            {
                sLatitude = sLatitude.Replace("-", "N");
                sLatitude = sLatitude.Replace(",", "_");
                sLatitude = sLatitude.Replace(".", "_");
                if (sLatitude.Substring(0, 1) != "N") sLatitude = "P" + sLatitude;
                sLatitude = sLatitude + "000000000";
                sLatitude = sLatitude.Substring(0, 13);

                // Longitude is encoded only when a latitude was given, using the same rules. The
                // two 13-character tokens joined together replace the default GPS text.
                sLongitude = sLongitude.Replace("-", "N");
                sLongitude = sLongitude.Replace(",", "_");
                sLongitude = sLongitude.Replace(".", "_");
                if (sLongitude.Substring(0, 1) != "N") sLongitude = "P" + sLongitude;
                sLongitude = sLongitude + "000000000";
                sLongitude = sLongitude.Substring(0, 13);

                sGPSLocal = sLatitude + sLongitude;
            }

            string sNomeArquivoOCR;
           
                // The name is the first 10 characters of the device id, the timestamp to the
                // second, the plate and the GPS part. An id shorter than 10 characters makes
                // `Substring` throw here, before the `try` block.
                sNomeArquivoOCR = sPathImagens + "\\" + sIDOCulos.Substring(0, 10) + System.DateTime.Now.ToString("yyyyMMddHHmmss") + sPlaca + sGPSLocal + ".jpg";
            

            
            try
            {
                // Only the variable parts of the name are checked for characters that are not
                // allowed in file names. A rejected plate or id throws, is logged below, and no
                // file is written.
                validaNomeArquivo(sIDOCulos.Substring(0, 10) + sPlaca + sGPSLocal);

                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(sNomeArquivoOCR)))
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(sNomeArquivoOCR));

                // With a null image, the directory may still be created but no file is written.
                if (bImagem != null)
                {
                    System.IO.File.WriteAllBytes(sNomeArquivoOCR, bImagem);
                        
                }
            }
            catch (System.Exception ex)
            {
                // The process identity is logged together with the target path, along with the
                // exception message.
                string currentUserName = WindowsIdentity.GetCurrent().Name;

                checaLog("Erro (gravaArquivo): " + ex.Message);
                checaLog("Erro (" + currentUserName + "): " + sNomeArquivoOCR);
            }
            
           
            
        }

        /// <summary>
        /// grava o modelo inteiro em JSON
        /// </summary>
        /// <param name="value"></param>
        /// <param name="sIDOCulos"></param>
        private void gravaDebug(webApiRestPro.Models.OcrPesquisa value, string sIDOCulos)
        {
            // Milliseconds are padded to four digits, as in `gravaArquivo`, so two dumps saved in
            // the same second get different names.
            DateTime d = System.DateTime.Now;
            string strMill = "0000" + d.Millisecond.ToString();
            strMill = strMill.Substring(strMill.Length - 4, 4);


            string spathImg = System.Configuration.ConfigurationManager.AppSettings["pathJson"];
            // The Base64 image is decoded outside the `try` block, so invalid Base64 throws
            // `FormatException` to the caller and neither file is written.
            byte[] bArq = Convert.FromBase64String(value.sImagemBase64);


            // The JSON file and the image file share the same base name (id prefix, timestamp,
            // milliseconds) under pathJson\Logs, so they can be matched as a pair.
            string sNomeArquivoJson = spathImg + "\\Logs\\" + sIDOCulos.Substring(0, 10) + System.DateTime.Now.ToString("yyyyMMddHHmmss") + strMill + ".json";
            string sNomeArquivoImg = spathImg + "\\Logs\\" + sIDOCulos.Substring(0, 10) + System.DateTime.Now.ToString("yyyyMMddHHmmss") + strMill + ".jpg";
            try
            {
                // Only the 10-character id prefix is checked. The configured path and the
                // timestamp are not checked.
                validaNomeArquivo(sIDOCulos.Substring(0, 10));

                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(sNomeArquivoJson)))
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(sNomeArquivoJson));

                // The whole model, including its Base64 image text, is written first, so the JSON
                // dump exists even if the image write that follows fails.
                System.IO.File.WriteAllText(sNomeArquivoJson, JsonConvert.SerializeObject(value));
                System.IO.File.WriteAllBytes(sNomeArquivoImg, bArq);
                // The buffer reference is dropped once the image is written.
                bArq = null;
            }
            catch (System.Exception ex)
            {
                string currentUserName = WindowsIdentity.GetCurrent().Name;

                checaLog("Erro (gravaDebug(): " + ex.Message);
                checaLog("Erro (" + currentUserName + "): " + sNomeArquivoJson);
            }
        }

        /// <summary>
        /// Inflates raw Deflate data, which has no GZip header and no length prefix. This is not
        /// the format `Compress` produces; `Decompress2` reads that one. If decoding fails for any
        /// reason, the input is returned unchanged, so callers cannot tell uncompressed input from
        /// a failed decode.
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            try
            {
                System.IO.MemoryStream input = new System.IO.MemoryStream();
                input.Write(data, 0, data.Length);
                // The stream is rewound after writing so the Deflate reader starts at the first
                // byte. Without this it would read nothing.
                input.Position = 0;
                System.IO.MemoryStream output = new System.IO.MemoryStream();
                using (System.IO.Compression.DeflateStream dstream = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress))
                {
                    dstream.CopyTo(output);
                }
                return output.ToArray();
            }
            catch
            {
                return data;
            }
        }
        /// <summary>
        /// Output layout is the original length as a 4-byte `Int32` in `BitConverter` byte order,
        /// followed by the GZip bytes. For example, a 1000-byte input that compresses to 60 bytes
        /// gives a 64-byte array whose first four bytes encode 1000.
        /// </summary>
        public static byte[] Compress(byte[] buffer)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            // `leaveOpen` is true so that closing the GZip stream, which writes its final block
            // and footer, leaves `ms` usable for reading.
            System.IO.Compression.GZipStream zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true);
            zip.Write(buffer, 0, buffer.Length);
            // `Close` must come before `ms` is read; otherwise the GZip data would be incomplete.
            zip.Close();
            ms.Position = 0;

            byte[] compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            // The buffer has four extra bytes: the compressed data is copied in at offset 4, and
            // the original length fills offsets 0 to 3.
            byte[] gzBuffer = new byte[compressed.Length + 4];
            System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
            System.Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
            return gzBuffer;
        }






        /// <summary>
        /// This reverses Compress: the first four bytes give the output size, and the rest is GZip.
        /// It reads into a buffer of exactly that size until the buffer is full.
        /// </summary>
        public static byte[] Decompress2(byte[] gzBuffer)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            // The expected output size comes from the 4-byte prefix that `Compress` writes, so the
            // output buffer is allocated from that value alone.
            int msgLength = BitConverter.ToInt32(gzBuffer, 0);
            // Only the bytes after the prefix go into the stream that the GZip reader reads.
            ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

            byte[] buffer = new byte[msgLength];

            ms.Position = 0;
            System.IO.Compression.GZipStream zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
            // A single `Read` call may return fewer bytes than asked for, so the loop keeps
            // reading until the buffer is full or the stream ends. If the stream ends early, the
            // rest of the buffer stays zero.
            int lidos = 0, n;
            while (lidos < buffer.Length && (n = zip.Read(buffer, lidos, buffer.Length - lidos)) > 0) lidos += n;

            return buffer;
        }

        /// <summary>
        /// A null name passes. Any character from `GetInvalidFileNameChars`, including path
        /// separators, throws `ArgumentException`, which the file-writing methods catch and log.
        /// </summary>
        private static void validaNomeArquivo(string sNome)
        {
            if (sNome != null && sNome.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Nome de arquivo inválido: " + sNome);
        }

        private static string sqlValor(object oValor)
        {
            // Concatenating with "" turns null into an empty string, and each single quote is
            // doubled so the value stays inside its quoted literal. For example, O'Neil becomes
            // O''Neil.
            return (oValor + "").Replace("'", "''");
        }

        public string processaLaco(webApiRestPro.Models.OcrLaco value, ref HttpStatusCode code, byte[] bImagem = null)
        {
            string result = "";
            try
            {

                string sproc = "InsRegistroLaco";
                // The procedure receives seven single-quoted values, separated by commas, in this
                // order: Data, Hora, idLaco, Placa, Faixa, Sequencia, Tipo.
                string sparm = "'" + sqlValor(value.Data) + "','" + sqlValor(value.Hora) + "','" + sqlValor(value.idLaco) + "','" + sqlValor(value.Placa) + "','" + sqlValor(value.Faixa) + "','" + sqlValor(value.Sequencia) + "','" + sqlValor(value.Tipo) + "'";
                result = regLaco(sproc, sparm);

                // On success the procedure's return value is a relative path, without extension,
                // under sPathImagens, where the image is stored. An empty result (nothing was
                // stored) or any result that contains "erro", in any case, is treated as a
                // failure, including the "Erro BD:" text from regLaco.
                if (result != "" && !result.ToLower().Contains("erro"))
                {
                    // Because the result has no extension, its directory is taken from the joined
                    // path. For example, "D:\Img" plus "\A\img1" gives the folder "D:\Img\A" and
                    // the file "D:\Img\A\img1.jpg".
                    string sPath = System.IO.Path.GetDirectoryName(sPathImagens + result);
                    if (!System.IO.Directory.Exists(sPath)) System.IO.Directory.CreateDirectory(sPath);
                    // A null image makes `WriteAllBytes` throw `ArgumentNullException`. Control
                    // goes to the catch block and the response is 500, even though the procedure
                    // has already stored the record.
                    System.IO.File.WriteAllBytes(sPathImagens + result + ".jpg", bImagem);
                    result = "{\"codigo\":1,\"mensagem\":\"Sucesso\"}";
                    code = HttpStatusCode.OK;
                }
                else
                {
                    // `JsonConvert.ToString` quotes and escapes the message, so quotes or
                    // backslashes in database error text still give valid JSON.
                    result = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + result) + "}";
                    code = HttpStatusCode.BadRequest;
                }




            }
            catch (System.Exception ex)
            {
                // Any exception from building the parameters or writing the image ends up here,
                // and the response is set to 500.
                code = HttpStatusCode.InternalServerError;
                string currentUserName = WindowsIdentity.GetCurrent().Name;

                checaLog("Erro (processaLaco): " + currentUserName);
                checaLog("Erro (processaLaco): " + sPathImagens + result);
                checaLog("Erro (processaLaco): " + ex.Message);
                checaLog("Erro (processaLaco): " + ex.StackTrace);
                if (bImagem == null) checaLog("Erro (Imagem): Imagem Null");
                string sJson = JsonConvert.SerializeObject(value);
                checaLog("Erro (Json): " + sJson );

                // The image is attached to the model and the debug dump runs on a background
                // thread, so the response does not wait for disk writes. `IsBackground` means the
                // thread does not keep the process alive.
                value.bImg = bImagem;
                Thread th = new Thread(() => gravaDebugLaco(value));
                th.Priority = ThreadPriority.Normal;
                th.IsBackground = true;
                th.Start();


                // The response uses the same JSON shape as the failure branch, `codigo` -1, with
                // the escaped exception message.
                result = "{\"codigo\":-1,\"mensagem\":" + JsonConvert.ToString("Erro: " + ex.Message) + "}";
            }
            return result;

        }

        /// <summary>
        /// Mirrors `gravaDebug` for loop records: the files are named by idLaco instead of a
        /// device-id prefix, and the image bytes come from the model instead of Base64 text.
        /// </summary>
        private void gravaDebugLaco(webApiRestPro.Models.OcrLaco value)
        {
            DateTime d = System.DateTime.Now;
            string strMill = "0000" + d.Millisecond.ToString();
            strMill = strMill.Substring(strMill.Length - 4, 4);

            string spathImg = System.Configuration.ConfigurationManager.AppSettings["pathJson"];
           

            // An idLaco of any length is accepted because no prefix is cut. A null idLaco is
            // joined as an empty string.
            string sNomeArquivoJson = spathImg + "\\Logs\\" + value.idLaco + System.DateTime.Now.ToString("yyyyMMddHHmmss") + strMill + ".json";
            string sNomeArquivoImg = spathImg + "\\Logs\\" + value.idLaco + System.DateTime.Now.ToString("yyyyMMddHHmmss") + strMill + ".jpg";
           
            try
            {
                // Concatenating with "" turns a null idLaco into an empty string, so the check
                // does not throw for a missing id.
                validaNomeArquivo(value.idLaco + "");

                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(sNomeArquivoJson)))
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(sNomeArquivoJson));

                System.IO.File.WriteAllText(sNomeArquivoJson, JsonConvert.SerializeObject(value));
                // A null `bImg` makes this write throw after the JSON file is already written, so
                // only the JSON dump is kept and the error is logged.
                System.IO.File.WriteAllBytes(sNomeArquivoImg, value.bImg);
                value.bImg = null;
                
            }
            catch (System.Exception ex)
            {
                string currentUserName = WindowsIdentity.GetCurrent().Name;

                checaLog("Erro (gravaDebug(): " + ex.Message);
                checaLog("Erro (" + currentUserName + "): " + sNomeArquivoJson);
            }

        }

        /// <summary>
        /// Guarda log
        /// </summary>
        /// <param name="sLinha"></param>
        public static void checaLog(string sLinha)
        {
            // Every error is swallowed so that logging from inside other catch blocks can never
            // throw a second exception.
            try
            {
                string strMill = "0000" + System.DateTime.Now.Millisecond.ToString();
                // Each line gets a prefix of the time plus four-digit milliseconds, for example
                // "HH:mm:ss.0045 - message".
                sLinha = string.Format("{0:HH:mm:ss}", DateTime.Now) + "." + strMill.Substring(strMill.Length - 4, 4) + " - " + sLinha;
                string spath = System.Configuration.ConfigurationManager.AppSettings["pathJson"];
                string strPathLocal = spath + @"\Logs\";
                if (!System.IO.Directory.Exists(strPathLocal))
                    System.IO.Directory.CreateDirectory(strPathLocal);
                // One log file per calendar day is kept under pathJson\Logs, named `Log_` followed
                // by `yyyyMMdd`.
                string strCurrFile = strPathLocal + @"\Log_" + string.Format("{0:yyyyMMdd}", DateTime.Now) + ".Log";
                System.IO.StreamWriter sw = null;
                // An existing file is appended to; otherwise it is created.
                if (System.IO.File.Exists(strCurrFile))
                    sw = new System.IO.StreamWriter(strCurrFile, true, System.Text.Encoding.Default);
                else
                    sw = new System.IO.StreamWriter(strCurrFile, false, System.Text.Encoding.Default);
                sw.AutoFlush = true;
                sw.WriteLine(sLinha);
                // The writer is closed after each line, so the file is not held open between
                // calls.
                sw.Close();
            }
            catch { }
        }

        /// <summary>
        /// Adds its own time prefix with three-digit milliseconds before calling `checaLog`, which
        /// adds another one. The line ends up with two timestamps: "HH:mm:ss.ffff - HH:mm:ss.fff -
        /// Line".
        /// </summary>
        private static void GravaLog(string Line)
        {
            try
            {
                string sMilli = "000" + System.DateTime.Now.Millisecond.ToString();
                sMilli = sMilli.Substring(sMilli.Length - 3, 3);

                string sTexto = string.Format("{0:HH:mm:ss}", System.DateTime.Now) + "." + sMilli + " - " + Line;
                checaLog(sTexto);

            }
            catch
            {
            }
        }

        private static bool validaNumero(string svalor)
        {
            try
            {
                double dOut = Convert.ToDouble(svalor);
                return true;
            }
            catch
            {
                return false;
            }


        }


        private static bool validaData(string svalor)
        {
            try
            {
                // `Convert.ToDateTime` also uses the current culture. A null string gives
                // `DateTime.MinValue` and counts as valid.
                DateTime dOut = Convert.ToDateTime(svalor);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checa se o JSon possui as informações necessarias para o Ocr
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string checaJsonOcr(JObject obj)
        {
            string sData = "";
            string sRetorno = "";

            try
            {

                try
                {
                    // A missing key makes the indexer return null and `ToString` throw, which this
                    // catch turns into a message. A key holding JSON null returns an empty string
                    // and passes.
                    sData = obj["idOculos"].ToString();
                }
                catch
                {
                    sRetorno += "Falta IdOculos";
                }


                try
                {
                    sData = obj["sImagemBase64"].ToString();

                    try
                    {
                        // The decode result is discarded; it only checks that the text is valid
                        // Base64. Present but invalid data appends "Imagem Inválida" with no
                        // separator.
                        byte[] img = Convert.FromBase64String(sData);
                    }
                    catch
                    {
                        sRetorno += "Imagem Inválida";
                    }

                }
                catch
                {
                    // Only this message adds a "; " separator when earlier text exists. For
                    // example, a request missing both fields gives "Falta IdOculos; Falta Imagem
                    // Base64".
                    sRetorno += (sRetorno != "" ? ";" : "") + " Falta Imagem Base64";
                }



            }
            catch (System.Exception ex)
            {
                checaLog("Erro (checaJsonOcr): " + ex.Message);
                string sJson = JsonConvert.SerializeObject(obj);
                checaLog("Erro (Json): " + sJson);
                sRetorno = "JSon Inválido!";
            }
            return sRetorno;
        }


        /// <summary>
        /// Checa se o JSon possui as informações necessarias para consulta de banco
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string checaJsonBD(JObject obj)
        {
            string sData = "";
            string sRetorno = "";

            try
            {
                try
                {
                    // Only presence is checked: each value may be any JSON, even empty. The
                    // messages are joined with no separator, as in "Falta ConsultaFalta Tipo".
                    sData = obj["Consulta"].ToString();
                }
                catch
                {
                    sRetorno += "Falta Consulta";
                }

                try
                {
                    // The key name must match "Paramentros" exactly, because the `JObject` indexer
                    // is case-sensitive and matches spelling exactly.
                    sData = obj["Paramentros"].ToString();
                }
                catch
                {
                    sRetorno += "Falta Paramentros";
                }

                try
                {
                    sData = obj["Tipo"].ToString();
                }
                catch
                {
                    sRetorno += "Falta Tipo";
                }
            }
            catch (System.Exception ex)
            {
                checaLog("Erro (checaJsonBD): " + ex.Message);
                string sJson = JsonConvert.SerializeObject(obj);
                checaLog("Erro (Json): " + sJson);
                sRetorno = "JSon Inválido!";
            }
            return sRetorno;
        }

        /// <summary>
        /// Checa se o JSon possui as informações necessarias para o Laço
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="bGrande">indica que a imagem pode ser a da pista completa, portanto maior</param>
        /// <returns></returns>
        public string checaJsonLaco(JObject obj, bool bGrande)
        {
            string sData = "";
            string sRetorno = "";

            try
            {
                try
                {
                    // Six keys, with the exact case shown, must exist. Their contents are not
                    // checked, and the messages are joined with no separator.
                    sData = obj["idLaco"].ToString();
                }
                catch
                {
                    sRetorno += "Falta IdLaço";
                }

                try
                {
                    sData = obj["Data"].ToString();
                }
                catch
                {
                    sRetorno += "Falta Data";
                }

                try
                {
                    sData = obj["Hora"].ToString();
                }
                catch
                {
                    sRetorno += "Falta Hora";
                }

                try
                {
                    sData = obj["Faixa"].ToString();
                }
                catch
                {
                    sRetorno += "Falta Faixa";
                }

                try
                {
                    sData = obj["Placa"].ToString();
                }
                catch
                {
                    sRetorno += "Falta Placa";
                }

                try
                {
                    sData = obj["Sequencia"].ToString();
                }
                catch
                {
                    sRetorno += "Falta Sequencia";
                }

            }
            catch (System.Exception ex)
            {
                checaLog("Erro (checaJsonLaco): " + ex.Message);
                string sJson = JsonConvert.SerializeObject(obj);
                checaLog("Erro (Json): " + sJson);
                sRetorno = "JSon Inválido!";
            }
            return sRetorno;
        }


        public string checaJsonFluxoVolVel(JObject obj)
        {
            string sData = "";
            string sRetorno = "";

            try
            {

                try
                {
                    sData = obj["equipamento"].ToString();
                    // For equipamento and faixa, a key that is present but empty counts as
                    // missing, so both cases give the same message.
                    if (sData == null || sData == "") sRetorno += "Falta equipamento";
                }
                catch
                {
                    sRetorno += "Falta equipamento";
                }


                try
                {
                    sData = obj["faixa"].ToString();
                    if (sData == null || sData == "") sRetorno += "Falta faixa";
                }
                catch
                {
                    sRetorno += "Falta faixa";
                }


                try
                {
                    sData = obj["periodoIni"].ToString();
                }
                catch
                {
                    sRetorno += "Falta periodoIni";
                }

                try
                {
                    sData = obj["periodoFim"].ToString();
                }
                catch
                {
                    // A missing periodoFim appends only the field name, without the "Falta "
                    // prefix the other messages have.
                    sRetorno += "periodoFim";
                }

                try
                {
                    sData = obj["data"].ToString();
                    try
                    {
                        // The date must parse under the server's current culture. The rejected
                        // text is echoed in the message, for example "Data Inválida: 31/13/x".
                        DateTime dData = Convert.ToDateTime(sData);
                    }
                    catch
                    {
                        sRetorno += "Data Inválida: " + sData;
                    }
                }
                catch
                {
                    sRetorno += "Falta data";
                }

                try
                {
                    sData = obj["intervaloVel"].ToString();
                }
                catch
                {
                    sRetorno += "Falta intervaloVel";
                }

                try
                {
                    sData = obj["Quantidade"].ToString();

                    try
                    {
                        // Quantidade must parse as an `Int32`. Text such as "12a" or a value
                        // beyond the `Int32` range adds "Quantidade Inválida".
                        int iQuant = Convert.ToInt32(sData);
                    }
                    catch
                    {
                        sRetorno += "Quantidade Inválida";
                    }
                }
                catch
                {
                    sRetorno += " Falta Quantidade";
                }


            }
            catch (System.Exception ex)
            {
                checaLog("Erro (checaJsonFluxo): " + ex.Message);
                string sJson = JsonConvert.SerializeObject(obj);
                checaLog("Erro (Json): " + sJson);
                sRetorno = "JSon Inválido!";
            }
            return sRetorno;
        }


        /// <summary>
        /// Checa se o JSon possui as informações necessarias para o Fluxo
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string checaJsonFluxo(JObject obj)
        {
            string sData = "";
            string sRetorno = "";

            try
            {

                try
                {
                    sData = obj["equipamento"].ToString();
                    if (sData == null || sData == "") sRetorno += "Falta equipamento";
                }
                catch
                {
                    sRetorno += "Falta equipamento";
                }


                try
                {
                    sData = obj["faixa"].ToString();
                    if (sData == null || sData == "") sRetorno += "Falta faixa";
                }
                catch
                {
                    sRetorno += "Falta faixa";
                }


                try
                {
                    sData = obj["placa"].ToString();
                    if (sData == null || sData == "") sRetorno += "Falta placa";
                }
                catch
                {
                    sRetorno += "Falta placa *Vazio enviar HHH8888";
                }

                try
                {
                    sData = obj["sequencia"].ToString();
                    // Only the exact text "0" is rejected as a zero sequence. "00" or "-1" passes
                    // this check.
                    if (sData == null || sData == "" || sData == "0") sRetorno += "Falta sequencia (Seq > 0)";
                }
                catch
                {
                    sRetorno += "Falta sequencia";
                }

                try
                {
                    sData = obj["tipo"].ToString();
                }
                catch
                {
                    sRetorno += "Falta tipo";
                }
                

                try
                {
                    sData = obj["data"].ToString();
                    try
                    {
                        DateTime dData = Convert.ToDateTime(sData);
                    }
                    catch
                    {
                        sRetorno += "Data Inválida: " + sData;
                    }
                }
                catch
                {
                    sRetorno += "Falta data";
                }

                try
                {
                    sData = obj["hora"].ToString();
                    try
                    {
                        // The hora value is parsed as a full date-time, so a time alone such as
                        // "14:30:00" passes (it parses as that time on the current day).
                        DateTime dHora = Convert.ToDateTime(sData);
                    }
                    catch
                    {
                        sRetorno += "Hora Inválida: " + sData;
                    }
                }
                catch
                {
                    sRetorno += "Falta hora";
                }


                try
                {
                    sData = obj["imagemBase64"].ToString();

                    try
                    {
                        // As in `checaJsonOcr`, the bytes are decoded only to prove the Base64 is
                        // valid, and then thrown away.
                        byte[] img = Convert.FromBase64String(sData);
                    }
                    catch
                    {
                        sRetorno += "Imagem Inválida";
                    }
                }
                catch
                {
                    sRetorno += (sRetorno != "" ? ";" : "") + " Falta Imagem Base64";
                }

            }
            catch (System.Exception ex)
            {
                checaLog("Erro (checaJsonFluxo): " + ex.Message);
                string sJson = JsonConvert.SerializeObject(obj);
                checaLog("Erro (Json): " + sJson);
                sRetorno = "JSon Inválido!";
            }
            return sRetorno;
        }


        /// <summary>
        /// Checa se o JSon possui as informações necessarias para as Infrações
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string checaJsonInfracoes(JObject obj)
        {
            string sData = "";
            string sRetorno = "";

            try
            {

                try
                {
                    sData = obj["equipamento"].ToString();
                    if (sData == null || sData == "") sRetorno += "Falta equipamento";
                }
                catch
                {
                    sRetorno += "Falta equipamento";
                }


                try
                {
                    sData = obj["faixa"].ToString();
                    if (sData == null || sData == "") sRetorno += "Falta faixa";
                }
                catch
                {
                    sRetorno += "Falta faixa";
                }


                try
                {
                    // Same rules as `checaJsonFluxo` but without a plate: equipamento and faixa
                    // must be non-empty, and sequencia must not be "0".
                    sData = obj["sequencia"].ToString();
                    if (sData == null || sData == "" || sData == "0") sRetorno += "Falta sequencia (Seq > 0)";
                }
                catch
                {
                    sRetorno += "Falta sequencia";
                }

                try
                {
                    sData = obj["tipo"].ToString();
                }
                catch
                {
                    sRetorno += "Falta tipo";
                }


                try
                {
                    sData = obj["data"].ToString();
                    try
                    {
                        DateTime dData = Convert.ToDateTime(sData);
                    }
                    catch
                    {
                        sRetorno += "Data Inválida: " + sData;
                    }
                }
                catch
                {
                    sRetorno += "Falta data";
                }

                try
                {
                    sData = obj["hora"].ToString();
                    try
                    {
                        DateTime dHora = Convert.ToDateTime(sData);
                    }
                    catch
                    {
                        sRetorno += "Hora Inválida: " + sData;
                    }
                }
                catch
                {
                    sRetorno += "Falta hora";
                }


                try
                {
                    sData = obj["imagemBase64"].ToString();

                    try
                    {
                        byte[] img = Convert.FromBase64String(sData);
                    }
                    catch
                    {
                        sRetorno += "Imagem Inválida";
                    }
                }
                catch
                {
                    sRetorno += (sRetorno != "" ? ";" : "") + " Falta Imagem Base64";
                }

            }
            catch (System.Exception ex)
            {
                checaLog("Erro (checaJsonFluxo): " + ex.Message);
                string sJson = JsonConvert.SerializeObject(obj);
                checaLog("Erro (Json): " + sJson);
                sRetorno = "JSon Inválido!";
            }
            return sRetorno;
        }

        /// <summary>
        /// Checa se o Json possui  os campos
        /// </summary>
        /// <param name="sJson"></param>
        private static string checaCampos(string sJson)
        {
            string sData = "";
            string sRetorno = "";

            try
            {
                // Unlike the other checkers, this one parses raw text itself. Malformed JSON
                // throws in `Parse` and goes to the outer catch, which replaces any partial
                // messages with "JSon Inválido!".
                JObject obj = JObject.Parse(sJson);

                try
                {
                    sData = obj["placa"].ToString();
                }
                catch
                {
                    sRetorno += "Falta Placa";
                }


                try
                {
                    sData = obj["velocidade"].ToString();
                }
                catch
                {
                    sRetorno += (sRetorno != "" ? ";" : "") + " Falta velocidade";
                }


                try
                {
                    sData = obj["dataHora"].ToString();
                }
                catch
                {
                    sRetorno += (sRetorno != "" ? ";" : "") + " Falta dataHora";
                }


                try
                {
                    sData = obj["key"].ToString();
                }
                catch
                {
                    sRetorno += (sRetorno != "" ? ";" : "") + " Falta key";
                }


                try
                {
                    sData = obj["empresa"].ToString();
                }
                catch
                {
                    sRetorno += (sRetorno != "" ? ";" : "") + " Falta empresa";
                }


                try
                {
                    // Because key is checked twice, a missing key adds "Falta key" twice to the
                    // result.
                    sData = obj["key"].ToString();
                }
                catch
                {
                    sRetorno += (sRetorno != "" ? ";" : "") + " Falta key";
                }


                try
                {
                    // If camera is absent, the first indexer returns null and the second throws
                    // `NullReferenceException`, which this catch reports as a missing field. The
                    // same happens for latitude and longitude.
                    sData = obj["camera"]["numero"].ToString();
                }
                catch
                {
                    sRetorno += (sRetorno != "" ? ";" : "") + " Falta Cam numero";
                }

                try
                {
                    sData = obj["camera"]["latitude"].ToString();
                }
                catch
                {
                    sRetorno += (sRetorno != "" ? ";" : "") + " Falta Cam latitude";
                }

                try
                {
                    sData = obj["camera"]["longitude"].ToString();
                }
                catch
                {
                    sRetorno += (sRetorno != "" ? ";" : "") + " Falta Cam longitude";
                }




            }
            catch (System.Exception ex)
            {
                checaLog("Erro (checaCampos): " + ex.Message);
                checaLog("Erro (Json): " + sJson);
                sRetorno = "JSon Inválido!";
            }
            return sRetorno;
        }



        public string checaJsonLap(JObject obj)
        {
            string sData = "";
            string sRetorno = "";

            try
            {

                try
                {
                    sData = obj["ID"].ToString();
                    if (sData == null || sData == "") sRetorno += "Falta IDCam";
                }
                catch
                {
                    sRetorno += "Falta IDCam";
                }


                try
                {
                    // Placa is checked twice here, with differently cased messages, so a missing
                    // plate gives "Falta PlacaFalta placa".
                    sData = obj["Placa"].ToString();
                    if (sData == null || sData == "") sRetorno += "Falta Placa";
                }
                catch
                {
                    sRetorno += "Falta Placa";
                }


                try
                {
                    sData = obj["Placa"].ToString();
                    if (sData == null || sData == "") sRetorno += "Falta placa";
                }
                catch
                {
                    sRetorno += "Falta placa";
                }


                try
                {
                    // A camera number of exactly "0" is treated as missing, just as an absent or
                    // empty value is.
                    sData = obj["Camera"]["Numero"].ToString();
                    if (sData == null || sData == "" || sData == "0") sRetorno += "Falta IDCamera";
                }
                catch
                {
                    sRetorno += "Falta IDCamera";
                }

                
                try
                {
                    sData = obj["DataHora"].ToString();
                    try
                    {
                        // DataHora must parse under the current culture. The rejected text is
                        // added to the message.
                        DateTime dData = Convert.ToDateTime(sData);
                    }
                    catch
                    {
                        sRetorno += "Data Inválida: " + sData;
                    }
                }
                catch
                {
                    sRetorno += "Falta data inválida";
                }

            }
            catch (System.Exception ex)
            {
                checaLog("Erro (checaJsonLapRadar): " + ex.Message);
                string sJson = JsonConvert.SerializeObject(obj);
                checaLog("Erro (Json): " + sJson);
                sRetorno = "JSon Inválido!";
            }
            return sRetorno;
        }


        /// <summary>
        /// classe para validar placa
        /// </summary>
        /// <param name="sPlaca"></param>
        /// <returns></returns>
        private static bool validaPlaca(string sPlaca)
        {
            // The plate is checked one character at a time: letters at positions 0 to 2, a digit
            // at position 3, a letter or digit at position 4, and digits at positions 5 and 6. So
            // "ABC1234" and "ABC1D23" pass, and "AB12345" fails at position 2.
            string sPatternNum = "^[0-9]";
            string sPatternChar = "^[a-zA-Z]";

            // An empty string skips every branch and returns true. A plate shorter than seven
            // characters makes `Substring` throw `ArgumentOutOfRangeException`. Characters after
            // the seventh are not checked.
            if (sPlaca != string.Empty && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(0, 1), sPatternChar))
            {
                return false;
            }
            else if (sPlaca != string.Empty && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(1, 1), sPatternChar))
            {
                return false;
            }
            else if (sPlaca != string.Empty && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(2, 1), sPatternChar))
            {
                return false;
            }
            else if (sPlaca != string.Empty && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(3, 1), sPatternNum))
            {
                return false;
            }
            else if (sPlaca != string.Empty && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(4, 1), sPatternNum) && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(4, 1), sPatternChar))
            {
                return false;
            }
            else if (sPlaca != string.Empty && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(5, 1), sPatternNum))
            {
                return false;
            }
            else if (sPlaca != string.Empty && !System.Text.RegularExpressions.Regex.IsMatch(sPlaca.Substring(6, 1), sPatternNum))
            {
                return false;
            }
            else
            {
                // This point is reached only when all seven characters match their patterns, or
                // when the plate is empty.
                return true;
            }
        }

        #endregion
    }
}
