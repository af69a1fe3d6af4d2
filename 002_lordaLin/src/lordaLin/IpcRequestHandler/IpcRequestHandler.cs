/*
 * Sends single requests to the local MFA service over its named pipe and returns the raw JSON
 * reply text. Each public method builds one request object with its command number and passes it
 * to requestAsync. requestAsync checks that the service is running, connects with a timeout,
 * writes the serialized request once and reads one bounded message reply. A new connection is
 * opened for every call.
 */
using Newtonsoft.Json;
using lordaLin.Resources;
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace lordaLin.IpcRequestHandler
{
    public class IpcRequestHandler
    {
        // 接続処理全体の待ち時間
        // クライアント側だけで処理が完了しサービス側へ届かない場合に
        // クライアント側がハングアップするのを防止する
        private const int ConnectTimeoutMs = 3000;

        // パイプ操作のタイムアウト (ms)
        private const int ReadTimeoutMs = 3000;

        // 受信バッファサイズ
        private const int BufferSize = 8192;

        /// <summary>
        /// Any failure while querying the service, such as a missing service, counts as not
        /// running.
        /// </summary>
        private bool isServiceRunning()
        {
            try
            {
                using (var sc = new System.ServiceProcess.ServiceController(Globals.serviceName))
                {
                    return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
                }
            }
            catch
            {
                return false;
            }
        }

        private async Task<string> requestAsync(object request, int connectTimeoutMs = ConnectTimeoutMs)
        {
            // A stopped service is reported with the same connection-timeout message as a failed
            // connect. Callers therefore see one error text for both cases.
            if (!isServiceRunning())
            {
                throw new Exception(Strings.PipeConnectionTimeout);
            }

            using (var pipe = new NamedPipeClientStream(
                ".",
                Globals.MFAServicePipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous))
            {
                try
                {
                    // connectTimeoutMs defaults to 3000 ms, and license activation and
                    // unregistration pass 30000. Only the connect is bounded; the reply read that
                    // follows has no timeout.
                    await pipe.ConnectAsync(connectTimeoutMs);
                }
                catch (TimeoutException ex)
                {
                    throw new Exception(Strings.PipeConnectionTimeout, ex);
                }

                // Message read mode can only be set once the client is connected. It is needed for
                // PipeMessageReader to detect message boundaries through IsMessageComplete.
                pipe.ReadMode = PipeTransmissionMode.Message;

                var reqJson = JsonConvert.SerializeObject(request);
                var reqBytes = Encoding.UTF8.GetBytes(reqJson);
                // The request is written synchronously as a single UTF-8 JSON message and flushed
                // before the reply is awaited.
                pipe.Write(reqBytes, 0, reqBytes.Length);
                pipe.Flush();
                return await Ipc.PipeMessageReader.ReadAsync(pipe, Ipc.PipeMessageReader.MaximumMessageBytes);
            }
        }

        public Task<string> RequestMfaQrAsync(string userId)
        {
            var request = new MfaQrRequest
            {
                Command = 4,
                UserId = userId,
                Issuer = "GalleLin"
            };
            return requestAsync(request);
        }
        /// <summary>
        /// MFA登録リクエストをサービスに送信する
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="code">TOTPコード</param>
        /// <returns></returns>
        public Task<string> RegisterMfaAsync(string userId, string code)
        {
            var request = new MfaRegisterRequest
            {
                Command = 1,
                UserId = userId,
                Code = code
            };

            return requestAsync(request);
        }

        /// <summary>
        /// TOTPコード検証リクエストをサービスに送信する
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="code">TOTPコード</param>
        /// <returns></returns>
        public Task<string> VerifyMfaAsync(string userId, string code)
        {
            var request = new MfaVerifyRequest
            {
                Command = 2,
                UserId = userId,
                Code = code
            };

            return requestAsync(request);
        }

        /// <summary>
        /// ログインMFAユーザー一覧取得リクエストをサービスに送信する
        /// </summary>
        /// <returns></returns>
        public Task<string> GetLoginMfaUserAsync(string userId = "")
        {
            return requestAsync(new LoginMfaUserRequest { UserId = userId });
        }

        public Task<string> GetMfaRuntimeStatusAsync()
        {
            return requestAsync(new MfaRuntimeStatusRequest());
        }

        public Task<string> CancelMfaRegistrationAsync(string userId)
        {
            return requestAsync(new MfaRegistrationCancelRequest { UserId = userId });
        }

        public Task<string> StartPushMfaAsync(string userId)
        {
            return requestAsync(new PushMfaRequest { UserId = userId });
        }

        public Task<string> GetPushMfaStatusAsync(string attemptId)
        {
            return requestAsync(new PushMfaRequest
            {
                Command = 9,
                AttemptId = attemptId
            });
        }

        public Task<string> CancelPushMfaAsync(string attemptId)
        {
            return requestAsync(new PushMfaRequest
            {
                Command = 14,
                AttemptId = attemptId
            });
        }

        /// <summary>
        /// MFA削除リクエストをサービスに送信する
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="code">TOTPコード</param>
        /// <returns></returns>
        public async Task<string> DeleteMfaAsync(string userId, string code, bool forceDelete)
        {
            var request = new MfaDeleteRequest
            {
                Command = 3,
                UserId = userId,
                Code = code,
                ForceDelete = forceDelete
            };

            return await requestAsync(request);
        }

        public Task<string> ActivateLicenseAsync(string email, string licenseKey)
        {
            return requestAsync(
                Ipc.LicenseInput.CreateActivationRequest(email, licenseKey),
                30000);
        }

        public async Task<Ipc.LicenseFeatureStatus> GetLicenseFeaturesAsync()
        {
            // The license-feature reply is parsed here, so a malformed or error reply surfaces as
            // an exception rather than as raw text.
            return Ipc.LicenseFeatureStatus.Parse(await requestAsync(
                new { Command = 50, SchemaVersion = 1 }));
        }

        public Task<string> UnregisterAddonAsync()
        {
            return requestAsync(
                new { Command = 52, SchemaVersion = 1, Addon = "RAC" },
                30000);
        }

        public Task<string> DeleteLicenseUsersAsync()
        {
            return requestAsync(new LicenseDeleteUsersRequest { Command = 12 });
        }

        public Task<string> UnregisterLicenseAgentAsync(bool prepareUninstall = false)
        {
            return requestAsync(
                new LicenseAgentUnregisterRequest { PrepareUninstall = prepareUninstall },
                30000);
        }

        public Task<string> UpdateAsync()
        {
            return requestAsync(new UpdateRequest { Command = 20 });
        }

        public Task<string> SetOptionAsync(SetOptionRequest request)
        {
            // The caller's request object is modified in place so that it always carries command
            // 30.
            request.Command = 30;
            return requestAsync(request);
        }
    }
}
