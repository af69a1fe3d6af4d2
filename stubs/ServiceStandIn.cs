// STAND-IN: the Windows service seltezaAccessSvc is not part of this code and, as a sign-in
// service, is not rebuilt. This plain stand-in serves the programs' pipe with the replies their
// callers read. It stands in for the licence server too and always refuses: no licence is ever
// activated, so the MFA and update commands stay behind the licence check.
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using lordaLin;
using lordaLin.Ipc;
using lordaLin.ProductInfo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telreRix.Views;

namespace seltezaAccessSvc
{
    public sealed class ServiceStandIn : ServiceBase
    {
        private CancellationTokenSource m_stop;
        private Task m_server;

        public ServiceStandIn()
        {
            ServiceName = Globals.serviceName;
        }

        /// <summary>
        /// Runs as the installed Windows service, or from a console until Enter is pressed. Mono
        /// reports no interactive user, so there --console asks for the console.
        /// </summary>
        private static void Main(string[] args)
        {
            Logger.Instance.Initialize("FenteRix", "SELTEZA Access", LogLevel.Debug, LogOutput.File | LogOutput.Console);
            var service = new ServiceStandIn();
            if (!Environment.UserInteractive && Array.IndexOf(args, "--console") < 0)
            {
                Run(service);
                return;
            }

            service.OnStart(null);
            Console.WriteLine("Serving " + Globals.MFAServicePipeName + ". Press Enter to stop.");
            Task.WaitAny(service.m_server, Task.Run(() => Console.ReadLine()));
            service.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            ProductInfo.Instance.Load();
            // As the installed service does, a missing option.dat gets the default options, so the
            // tray's settings policy can read it.
            string optionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenteRix", "SELTEZA Access", "option.dat");
            if (!File.Exists(optionPath) && !OptionReader.TrySave(new OptionInfo()))
            {
                Logger.Error("Default options could not be written. path={0}", optionPath);
            }
            m_stop = new CancellationTokenSource();
            m_server = Task.Run(() => ServeAsync(m_stop.Token));
        }

        protected override void OnStop()
        {
            m_stop.Cancel();
        }

        /// <summary>
        /// One request message in and one reply message out per connection, as IpcRequestHandler
        /// expects.
        /// </summary>
        private static async Task ServeAsync(CancellationToken token)
        {
            // The service runs as LocalSystem and the programs as the signed-in user.
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(Globals.MFAServicePipeName, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Message, PipeOptions.Asynchronous, 8192, 8192, security))
                    {
                        await pipe.WaitForConnectionAsync(token);
                        var reply = Encoding.UTF8.GetBytes(Reply(await PipeMessageReader.ReadAsync(pipe)));
                        await pipe.WriteAsync(reply, 0, reply.Length, token);
                        pipe.WaitForPipeDrain();
                    }
                }
                catch (PlatformNotSupportedException ex)
                {
                    Logger.Error("The service pipe cannot be created on this platform; the stand-in stops. error={0}", ex.Message);
                    return;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Error("Service request failed. error={0}", ex.Message);
                }
            }
        }

        private static string Answer(ErrorCode errorCode, JObject fields = null)
        {
            var reply = fields ?? new JObject();
            reply["ErrorCode"] = (int)errorCode;
            return reply.ToString(Formatting.None);
        }

        /// <summary>
        /// The reply text for one request text.
        /// </summary>
        public static string Reply(string request)
        {
            JObject obj;
            int command;
            try
            {
                obj = JObject.Parse(request);
                command = obj.Value<int?>("Command") ?? 0;
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidCastException)
            {
                return Answer(ErrorCode.TOTP_INVALID_COMMNAD);
            }

            switch (command)
            {
                case 11:
                case 51:
                    return Answer(ErrorCode.ActivationFailed, new JObject { ["ServerErrorCode"] = LicenseErrorCode.ACTIVATION_FAILED });
                case 12:
                case 13:
                case 52:
                    return Answer(ErrorCode.LicenseNotFound);
                case 50:
                    // No licence is active, so every licence flag is false.
                    return Answer(ErrorCode.Success, new JObject
                    {
                        ["schema_version"] = 1,
                        ["Standalone"] = ProductLicensePresentation.CanRegisterLocally(ProductInfo.Instance.ProductType),
                        ["Managed"] = false,
                        ["MfaRegistered"] = false,
                        ["MfaAllowed"] = false,
                        ["RacAllowed"] = false,
                        ["RacRegistered"] = false,
                        ["RacVerified"] = false,
                        ["RacRemovalPending"] = false,
                    });
                case 1:
                case 2:
                case 3:
                case 4:
                case 7:
                case 8:
                case 9:
                case 14:
                case 20:
                    return Answer(ErrorCode.LicenseActivationRequired);
                case 5:
                    return Answer(ErrorCode.Success, new JObject { ["MappingEnabled"] = false });
                case 6:
                    return Answer(ErrorCode.Success, new JObject
                    {
                        ["MfaScope"] = (int)MfaScope.Registered,
                        ["OperationMode"] = 1,
                        ["LoginTokenEnabled"] = false,
                        ["LocalMfaCreationAllowed"] = true,
                        ["RuntimeConfigured"] = false,
                    });
                case 30:
                    return Answer(SaveOptions(obj) ? ErrorCode.Success : ErrorCode.OPTION_SET_FAILED);
                default:
                    return Answer(ErrorCode.TOTP_INVALID_COMMNAD);
            }
        }

        /// <summary>
        /// Stores the options of a SetOptionRequest; the settings access mode is not the tray's to
        /// change, so the stored one is kept.
        /// </summary>
        private static bool SaveOptions(JObject request)
        {
            try
            {
                OptionReader.TryLoad(out OptionInfo stored);
                var option = request.ToObject<OptionInfo>();
                option.TraySettingsMode = stored.TraySettingsMode;
                return OptionReader.TrySave(option);
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException)
            {
                Logger.Error("Option request is not valid. error={0}", ex.Message);
                return false;
            }
        }
    }
}
