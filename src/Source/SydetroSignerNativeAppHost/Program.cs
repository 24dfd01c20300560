/*
 * Runs a loop that reads length-prefixed JSON messages from standard input, handles each one, and
 * writes the reply to standard output with the same framing. A message with "actionName" goes to
 * ProcessAction, which writes its result into the request object. Otherwise a message with
 * "messageType" goes to ProcessMessage, whose returned string is stored under "hash". Either way
 * the same JObject is stamped with messageType "signFileHostResult" and sent back, so the reply
 * keeps every input field. The loop ends when Read yields null; an exception inside one message is
 * logged and that message gets no reply.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SignerAddonCore;

namespace RenriTix
{
    class Program
    {
        static void Main(string[] args)
        {
            LoggerSingleton.Instance.LogMessage("RenriTixApp version 1.0.0.0'\n");
            LoggerSingleton.Instance.LogMessage("Logged user: " + Environment.UserName + "\n");

            System.Security.Principal.WindowsIdentity windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
            if (windowsIdentity != null)
            {
                LoggerSingleton.Instance.LogMessage("Logged user: " + windowsIdentity.Name + "\n");
            }

            JObject data;
            while ((data = Read()) != null)
            {
                try
                {
                    // "actionName" wins over "messageType": the continue below skips the second
                    // branch even when both keys are present.
                    if (data["actionName"] != null)
                    {
                        string actionName = data["actionName"].Value<string>();
                        LoggerSingleton.Instance.LogMessage("Process Action: " + actionName + ".");
                        ProcessAction(actionName, data);
                        // This overwrites the caller's messageType, so the reply is the mutated
                        // request rather than a new object.
                        data["messageType"] = "signFileHostResult";
                        LoggerSingleton.Instance.LogMessage("Start writting data.");
                        Write(data);
                        LoggerSingleton.Instance.LogMessage($"Data: {data}");
                        continue;
                    }
                    // A message with neither key is read and dropped without any reply.
                    if (data["messageType"] != null)
                    {
                        LoggerSingleton.Instance.LogMessage($"\n\nStart processing message.\n\n");
                        string result = ProcessMessage(data);
                        LoggerSingleton.Instance.LogMessage($"\n\nEnd processing message.\n\n");
                        // For "exit" the reply carries hash "exit"; nothing here stops the loop,
                        // so reading continues.
                        data["hash"] = result;
                        data["messageType"] = "signFileHostResult";
                        LoggerSingleton.Instance.LogMessage($"\n\nStart writting.\n\n");
                        Write(data);
                        LoggerSingleton.Instance.LogMessage($"\n\nEnd writting.\n\n");
                    }
                }
                catch (Exception exception)
                {
                    LoggerSingleton.Instance.LogException(exception);
                }
            }
        }

        private static void ProcessAction(string actionName, JObject data)
        {
            switch (actionName)
            {
                // The result of SelectCertificate is stored under "hash", the same key the signing
                // action uses for its output.
                case "selectCertificate":
                    data["hash"] = SignerCore.SelectCertificate();
                    break;
                case "signDocumentHash":
                    var hash = data["hash"].Value<string>();
                    var certificate = data["certificate"].Value<string>();
                    // The literal hash "none" sends the string "none" to GetSignerFullName instead
                    // of signing. Otherwise the hash and certificate strings go to
                    // SignDocumentHash. Either way the result replaces the incoming "hash".
                    data["hash"] = hash.Equals("none") ? GetSignerFullName(hash) : SignerCore.SignDocumentHash(certificate, hash);
                    break;
                default:
                    // An unknown action still gets a reply, because Main writes data after this
                    // method returns.
                    data["errorMessage"] = $"No function with name '{actionName}' was found.";
                    break;
            }
        }

        public static string ProcessMessage(JObject data)
        {
            LoggerSingleton.Instance.LogMessage("Data: " + data + "\n");
            LoggerSingleton.Instance.LogMessage("Read message\n");

            var messageType = data["messageType"].Value<string>();

            LoggerSingleton.Instance.LogMessage("Message: " + messageType + "\n");

            switch (messageType)
            {
                case "signFileHashIndex":
                    LoggerSingleton.Instance.LogMessage("Hash: " + data["hash"] + "\n");
                    return SignFileHash(data["hash"].Value<string>());
                case "exit":
                    return "exit";
                default:
                    // Unrecognised types are answered with "echo: " plus the type, e.g. "ping"
                    // gives "echo: ping".
                    return "echo: " + messageType;
            }
        }

        public static JObject Read()
        {
            LoggerSingleton.Instance.LogMessage("Open standard input\n");

            var stdin = Console.OpenStandardInput();
            var lengthBytes = new byte[4];

            LoggerSingleton.Instance.LogMessage("Read from standard Input\n");

            // The frame starts with a 4-byte length decoded in the machine's byte order. On
            // little-endian hardware the bytes 05 00 00 00 give 5, matching what Write emits.
            stdin.Read(lengthBytes, 0, 4);
            var length = BitConverter.ToInt32(lengthBytes, 0);

            // The prefix value is used directly as the size of a char buffer for the payload.
            var buffer = new char[length];

            using (var sr = new StreamReader(stdin))
            {
                LoggerSingleton.Instance.LogMessage("Read from stream reader\n");

                sr.Read(buffer, 0, buffer.Length);
            }

            string inputData = new string(buffer);

            LoggerSingleton.Instance.LogMessage("Read " + "\"" + inputData + "\"\n");

            JObject data = null;

            try
            {
                LoggerSingleton.Instance.LogMessage("Desirializing data\n");

                // A parse error is logged and null is returned, which ends Main's loop.
                data = JsonConvert.DeserializeObject<JObject>(inputData);

            }
            catch (Exception exception)
            {
                LoggerSingleton.Instance.LogException(exception);
            }

            return data;
        }

        public static void Write(JObject data)
        {
            // Formatting.None gives single-line JSON, so the prefix counts only the bytes of the
            // compact form.
            var json = data.ToString(Formatting.None);

            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            var stdout = Console.OpenStandardOutput();

            // The length is written least-significant byte first. For example, 300 bytes gives 2C
            // 01 00 00.
            stdout.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
            stdout.Write(bytes, 0, bytes.Length);
            // The flush pushes the whole frame out at once, so the reader can act on the reply
            // before the next request.
            stdout.Flush();
        }

        public static string SignFileHash(string hash)
        {
            LoggerSingleton.Instance.LogMessage("Sign hash start\n");

            // The hex or encoded form of the hash is passed to Signer.signhash unchanged, and its
            // return value is handed back as the reply's "hash".
            string signature = Signer.signhash(hash);

            LoggerSingleton.Instance.LogMessage("Sign hash end\n");

            return signature;
        }

        /// <summary>
        /// This is reached from ProcessAction with the argument "none". It logs the same start and
        /// end messages as SignFileHash.
        /// </summary>
        public static string GetSignerFullName(string fullname)
        {
            LoggerSingleton.Instance.LogMessage("Sign hash start\n");

            var signerFullName = Signer.getSignerFullName(fullname);

            LoggerSingleton.Instance.LogMessage("Sign hash end\n");

            return signerFullName;
        }
    }
}
