/*
 * Wraps a remote web service for a desktop tool: it logs users in, checks the app version, lists
 * devices, checks and downloads device configuration, software and audio, uploads episode,
 * configuration and test data, sends Wi-Fi setup, and fetches episode lists, PDFs and device
 * viewer info. Each request method builds its own handler and HttpClient through
 * HttpRequestBuilder, disposes both when it returns, and catches every exception, logging it and
 * returning a status value, null or a default object instead of throwing. The two TryLoginAsync
 * overloads set _authToken and hasPDFSyncRole, so a login should complete before the other calls,
 * which pass _authToken to GetHttpClient.
 */
#region

using Newtonsoft.Json;
using RenlaRio.Utils.Logging;
using RenlaRio.Utils.Session;
using RenlaRio.Utils.WebClient.Objects;
using RenlaRio.Utils.WebClient.Objects.Requests;
using BravoLin.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace RenlaRio.Utils.WebClient
{
	public class Client
	{
		/// <summary>
		/// Token from the last successful login; it is only written by the two TryLoginAsync
		/// overloads and stays null before then, so calls made earlier build their client with a
		/// null token.
		/// </summary>
		string _authToken;
		/// <summary>
		/// Recomputed on each successful login from the returned roles; it stays false until then
		/// and keeps its old value when a login fails.
		/// </summary>
		public bool hasPDFSyncRole = false;

		/// <summary>
		/// Compared by checkRolOnUser, ignoring case, against both the Id and the Name of each role
		/// returned at login.
		/// </summary>
		private const string pdfRoleID = "db4992b8-d648-4af8-92e6-5e94acdeb4d7";

		public Client()
		{

		}

		/// <summary>
		/// Returns Failed for a non-success HTTP status, ConnectError for any exception, NewVersion
		/// with release notes when the server version is higher than the running assembly, and
		/// Success otherwise.
		/// </summary>
		public async Task<VersionResult> TryCheckVersionAsync()
		{
			var result = VersionResult.Failed;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var httpResponse = await client.GetAsync(HttpPaths.UriPathVersion).ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var response = JsonConvert.DeserializeObject<VersionResponse>(httpResponse.Content.ReadAsStringAsync().Result);
						if (new Version(response.VersionMajor, response.VersionMinor) > Assembly.GetExecutingAssembly().GetName().Version)
						{
							result = VersionResult.NewVersion(response.VersionMajor, response.VersionMinor, response.ReleaseNotes);
						}
						else
						{
							result = VersionResult.Success;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryCheckVersionAsync)));
				result = VersionResult.ConnectError;
			}

			return result;
		}

		/// <summary>
		/// Password login. It gives Success on a 2xx response, FirstLogin on 412, Failed on any
		/// other status or on empty input, and ConnectError if the request throws.
		/// </summary>
		public async Task<LoginResult> TryLoginAsync(string username, string password)
		{
			var result = LoginResult.Failed;


			Log.AddInfo("Start Login");
			// Empty or null credentials return Failed without sending any request.
			if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
			{
				return result;
			}
			


			try
			{

				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(clientHandler))
				{
					Log.AddInfo("Build JSON");

					// This client is built without a token, because no token exists until this
					// call succeeds.
					var json = JsonConvert.SerializeObject(LoginRequest.GetUserPassRequest(username, password));


					var content = new StringContent(json, Encoding.UTF8, _jsonMediaType);
					var httpResponse = await client.PostAsync(HttpPaths.UriPathLogin, content).ConfigureAwait(false);
					Log.AddInfo("Build Response JSON");

					if (httpResponse.IsSuccessStatusCode)
					{
						Log.AddInfo("SUCCESS");
						var response = JsonConvert.DeserializeObject<LoginResponse>(httpResponse.Content.ReadAsStringAsync().Result);

						// Each returned role is logged by id and name, and a missing role list is
						// logged as such, so role-based behaviour can be traced from the log.
						if(response?.Roles != null)
						{
							foreach(var r in response.Roles)
							{
								Log.AddInfo($"[LOGIN_ROLE] id={r.Id} name={r.Name}");
							}
						}
						else
						{
							Log.AddInfo("[LOGIN_ROLE] Roles=null");
						}

						// The username, name and session token are saved here so the parameterless
						// TryLoginAsync can log in again later without a password.
						SessionHelper.TryStoreUsernameSettings(username);
						SessionHelper.TryStoreNameSettings(response.FirstName, response.LastName);
						SessionHelper.TryStoreTokenSettings(response.SessionToken);
						SessionHelper.TryStoreAuthTokenSettings(response.AuthToken);

						// Checked before _authToken is set, but both happen before Success is
						// returned, so callers see the role and the token together.
						hasPDFSyncRole = checkRolOnUser(response, pdfRoleID);


						// From here on, every authenticated request in this class sends this
						// token.
						_authToken = response.AuthToken;
						SessionHelper.TryStoreAuthTokenSettings(_authToken);
						result = LoginResult.Success;
					}
					else
					{
						// A 412 response is treated as a first-time login rather than a plain
						// failure.
						if (httpResponse.StatusCode == HttpStatusCode.PreconditionFailed)
						{
							Log.AddInfo("ERROR REQUEST");
							Log.AddInfo(httpResponse.StatusCode.ToString());
							result = LoginResult.FirstLogin;
						}
						else
						{
							result = LoginResult.Failed;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.AddInfo("REQUEST EXCEPTION");
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryLoginAsync)));

				result = LoginResult.ConnectError;
			}

			return result;
		}

		/// <summary>
		/// Returns false when the response or its role list is null. Otherwise it returns true if
		/// any role's Id or Name equals searchRole, ignoring case.
		/// </summary>
		private bool checkRolOnUser(LoginResponse response, string searchRole)
		{

			

			if (response?.Roles == null)
			{
				return false;
			}

			

			// For example, a role with Id set to the pdfRoleID value in upper case still matches,
			// and so does a role whose Name equals that value.
			return response.Roles.Any(role => string.Equals(role.Id, searchRole, StringComparison.OrdinalIgnoreCase)
											  || string.Equals(role.Name, searchRole, StringComparison.OrdinalIgnoreCase));


		}

		/// <summary>
		/// Token login. It reuses the username and session token stored by the password overload
		/// and refreshes _authToken, the stored auth token and hasPDFSyncRole. A non-success status
		/// leaves Failed, and any exception gives ConnectError.
		/// </summary>
		public async Task<LoginResult> TryLoginAsync()
		{
			var result = LoginResult.Failed;

			try
			{
				// When nothing has been stored, whatever SessionHelper returns is sent as is, and
				// the server decides the outcome.
				var username = SessionHelper.TryGetSessionUsername();
				var token = SessionHelper.TryGetSessionToken();

				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(clientHandler))
				{
					var json = JsonConvert.SerializeObject(LoginRequest.GetUserTokenRequest(username, token));
					var content = new StringContent(json, Encoding.UTF8, _jsonMediaType);
					var httpResponse = await client.PostAsync(HttpPaths.UriPathLogin, content).ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var response = JsonConvert.DeserializeObject<LoginResponse>(httpResponse.Content.ReadAsStringAsync().Result);

						if(response?.Roles != null)
						{
							foreach(var r in response.Roles)
							{
								Log.AddInfo($"[LOGIN_ROLE] id={r.Id} name={r.Name}");
							}
						}
						else
						{
							Log.AddInfo("[LOGIN_ROLE] Roles=null");
						}

						// Unlike the password overload, only the auth token is stored again; the
						// username, name and session token are left as they were.
						_authToken = response.AuthToken;
						SessionHelper.TryStoreAuthTokenSettings(response.AuthToken);

						hasPDFSyncRole = checkRolOnUser(response, pdfRoleID);

						result = LoginResult.Success;
					}
				}
			}
			catch (Exception ex)
			{
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryLoginAsync)));

				result = LoginResult.ConnectError;
			}

			return result;
		}

		/// <summary>
		/// Posts the device serial and returns Success with the unlock key on a 2xx response. An
		/// exception leaves Failed, not a connect error.
		/// </summary>
		public async Task<DeviceKeyResult> TryGetDeviceUnlockKeyAsync(string deviceSerial)
		{
			var result = DeviceKeyResult.Failed;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var json = JsonConvert.SerializeObject(new DeviceKeyRequest(deviceSerial));
					var content = new StringContent(json, Encoding.UTF8, _jsonMediaType);
					var httpResponse = await client.PostAsync(HttpPaths.UriPathDeviceKey, content).ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var response =
							JsonConvert.DeserializeObject<DeviceKeyResponse>(httpResponse.Content.ReadAsStringAsync().Result);
						result = DeviceKeyResult.Success(response.unlock_key);
					}

					// Runs after the success check. A 405 status is never a success, so it gives
					// NotAllowed, and any other failing status keeps Failed.
					if (httpResponse.StatusCode == HttpStatusCode.MethodNotAllowed)
					{
						result = DeviceKeyResult.NotAllowed;
					}
				}
			}
			catch (Exception ex)
			{
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryGetDeviceUnlockKeyAsync)));
			}

			return result;
		}

		/// <summary>
		/// Uploads one piece of an episode. The part and last values are sent as they are inside
		/// the JSON body, so the caller is responsible for ordering the parts and marking the final
		/// one.
		/// </summary>
		public async Task<UploadResult> TryUploadEpisodeDataAsync( string episodeId, string serial, byte[] data, int part, bool last)
		{
			var result = UploadResult.Failed;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					
					// The raw bytes are serialised inside EpisodeData; Json.NET writes byte arrays
					// as base64 strings.
					var episodeData = new EpisodeData(episodeId, serial, data, part, last);
					if (episodeData != null)
					{
						var json = JsonConvert.SerializeObject(episodeData);
						var content = new StringContent(json, Encoding.UTF8, _jsonMediaType);
						var httpResponse = await client.PostAsync(HttpPaths.UriPathUploadEpisode, content).ConfigureAwait(false);
						if (httpResponse.IsSuccessStatusCode)
						{
							// Any non-success status is reported as ConnectError, and a thrown
							// exception, including a network failure, becomes ProcessError.
							result = UploadResult.Success;
						}
						else
						{
							result = UploadResult.ConnectError;
						}
					}
					else
					{
						result = UploadResult.CreateError;
					}
				}
			}
			catch (Exception ex)
			{
				result = UploadResult.ProcessError;
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryUploadEpisodeDataAsync)));
			}

			return result;
		}

		/// <summary>
		/// Works like the episode upload but sends ConfigurationData in one request to the
		/// configuration upload path, with the same result mapping.
		/// </summary>
		public async Task<UploadResult> TryUploadConfigurationAsync( string configurationId, string serial, byte[] data)
		{
			var result = UploadResult.Failed;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					
					var configurationData = new ConfigurationData(configurationId, serial, data);
					if (configurationData != null)
					{
						var json = JsonConvert.SerializeObject(configurationData);
						var content = new StringContent(json, Encoding.UTF8, _jsonMediaType);
						var httpResponse = await client.PostAsync(HttpPaths.UriPathUploadConfiguration, content).ConfigureAwait(false);
						if (httpResponse.IsSuccessStatusCode)
						{
							result = UploadResult.Success;
						}
						else
						{
							result = UploadResult.ConnectError;
						}
					}
					else
					{
						result = UploadResult.CreateError;
					}
				}
			}
			catch (Exception ex)
			{
				result = UploadResult.ProcessError;
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryUploadConfigurationAsync)));
			}

			return result;
		}

		/// <summary>
		/// Works like the configuration upload but sends TestData to the test upload path, with the
		/// same result mapping.
		/// </summary>
		public async Task<UploadResult> TryUploadTestAsync( string testId, string serial, byte[] data)
		{
			var result = UploadResult.Failed;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					
					var testData = new TestData(testId, serial, data);
					if (testData != null)
					{
						var json = JsonConvert.SerializeObject(testData);
						var content = new StringContent(json, Encoding.UTF8, _jsonMediaType);
						var httpResponse = await client.PostAsync(HttpPaths.UriPathUploadTest, content).ConfigureAwait(false);
						if (httpResponse.IsSuccessStatusCode)
						{
							result = UploadResult.Success;
						}
						else
						{
							result = UploadResult.ConnectError;
						}
					}
					else
					{
						result = UploadResult.CreateError;
					}
				}
			}
			catch (Exception ex)
			{
				result = UploadResult.ProcessError;
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryUploadTestAsync)));
			}

			return result;
		}




		/// <summary>
		/// Returns the parsed capabilities on a 2xx response. It returns null for a blank serial
		/// (without any request), for a non-success status or for an exception.
		/// </summary>
		public async Task<SyncCapabilitiesResponse> TryGetSyncCapabilitiesAsync(string serial)
		{
			SyncCapabilitiesResponse result = null;

			if (string.IsNullOrWhiteSpace(serial))
				return null;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var httpResponse = await client
						.GetAsync(HttpPaths.UriPathSyncCapabilities + "/" + serial)
						.ConfigureAwait(false);

					// The body is read before the status check so that error responses are logged
					// in full, along with the status code.
					var body = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

					Log.AddInfo(
						"[SYNC_CAPABILITIES_HTTP] " +
						$"sn={serial} " +
						$"http={(int)httpResponse.StatusCode} " +
						$"status={httpResponse.StatusCode} " +
						$"success={httpResponse.IsSuccessStatusCode} " +
						$"body={body}");

					if (httpResponse.IsSuccessStatusCode)
					{
						result = Newtonsoft.Json.JsonConvert
							.DeserializeObject<SyncCapabilitiesResponse>(body);

						Log.AddInfo(
							"[SYNC_CAPABILITIES_RESULT] " +
							$"sn={serial} " +
							$"is_emt_program={result?.is_emt_program} " +
							$"can_sync_configuration={result?.can_sync_configuration} " +
							$"can_sync_software={result?.can_sync_software} " +
							$"can_sync_audio={result?.can_sync_audio}");

						// This can still be null if the server's body deserialises to null; the
						// log line above uses null-conditional access for that case.
						return result;
					}

					Log.AddInfo($"[SYNC_CAPABILITIES] Error status={httpResponse.StatusCode} sn={serial}");
				}
			}
			catch (Exception ex)
			{
				Serilog.Log.Logger.Error(ex.FormatToLog(
					nameof(Client),
					nameof(TryGetSyncCapabilitiesAsync)));
			}

			return result;
		}


		/// <summary>
		/// Always returns an object on failure. A non-success status gives a fresh response with
		/// Succes set to -1, and an exception gives the fresh response with its default Succes. A
		/// 2xx response returns whatever the body deserialises to.
		/// </summary>
		public async Task<DeviceCheckUpdateResponse> TryCheckUpdateRequiredAsync(string serial)
		{
			var result = new DeviceCheckUpdateResponse();

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					// The serial is appended as a final path segment after a slash.
					var url = HttpPaths.UriPathCheckUpdate + "/" + serial;

					var httpResponse = await client.GetAsync(url).ConfigureAwait(false);

					var body = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

					Log.AddInfo(
						"[USB_SYNC_CHECK_UPDATE_HTTP] " +
						$"sn={serial} " +
						$"url={url} " +
						$"http={(int)httpResponse.StatusCode} " +
						$"status={httpResponse.StatusCode} " +
						$"success={httpResponse.IsSuccessStatusCode} " +
						$"body={body}");

					if (httpResponse.IsSuccessStatusCode)
					{
						var obj = JsonConvert.DeserializeObject<DeviceCheckUpdateResponse>(body);

						Log.AddInfo(
							"[USB_SYNC_CHECK_UPDATE_RESULT] " +
							$"sn={serial} " +
							$"success={obj?.Succes} " +
							$"soft_needed={obj?.update_soft?.IsNeccesary} " +
							$"soft_notCompatible={obj?.update_soft?.NotCompatible} " +
							$"soft_old={obj?.update_soft?.OldVersion} " +
							$"soft_new={obj?.update_soft?.Version} " +
							$"cfg_needed={obj?.ConfigSoft?.IsNeccesary} " +
							$"audio_needed={obj?.AudioS?.IsNeccesary}");

						return obj;
					}

					result.Succes = -1;
					return result;
				}
			}
			catch (Exception ex)
			{
				Serilog.Log.Logger.Error(ex.FormatToLog(
					nameof(Client),
					nameof(TryCheckUpdateRequiredAsync)));
			}

			return result;
		}



		/// <summary>
		/// The serial argument is not part of the request. The service answers for the current
		/// token.
		/// </summary>
		public async Task<UpdateRequiredResult> TryCheckUpdatesAsync(string serial)
		{
			var result = UpdateRequiredResult.Failed;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var httpResponse = await client.GetAsync(HttpPaths.UriPathUpdateRequired).ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var response =
							JsonConvert.DeserializeObject<DeviceUpdateResponse>(httpResponse.Content.ReadAsStringAsync().Result);
						// A configuration update takes priority: when both flags are true, only
						// ConfigUpdate is reported. When neither is set, the result stays Failed.
						if (response.ConfiguratonUpdate)
						{
							result = UpdateRequiredResult.ConfigUpdate;
						}
						else if (response.SoftwareUpdate)
						{
							result = UpdateRequiredResult.SoftwareUpdate;
						}
					}
					else
					{
						// Only a non-success status maps to ConnectError. A thrown exception
						// leaves Failed.
						result = UpdateRequiredResult.ConnectError;
					}
				}
			}
			catch (Exception ex)
			{
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryCheckUpdatesAsync)));
			}

			return result;
		}

		/// <summary>
		/// Returns the raw configuration bytes for the serial on a 2xx response, or null for any
		/// other status or exception.
		/// </summary>
		public async Task<byte[]> TryGetConfigurationAsync(string serial)
		{
			byte[] configuration = null;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var httpResponse = await client.GetAsync(HttpPaths.UriPathGetConfiguration + "/" + serial).ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var reader = new BinaryReader(httpResponse.Content.ReadAsStreamAsync().Result);
						// Reads as many bytes as the response stream reports as its length, cast
						// to int, which sets the size of the returned buffer.
						var fileBuffer = reader.ReadBytes((int)reader.BaseStream.Length);
						configuration = fileBuffer;
					}
				}
			}
			catch (Exception ex)
			{
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryGetConfigurationAsync)));
			}

			return configuration;
		}

		/// <summary>
		/// Same download pattern as TryGetConfigurationAsync, using the software path.
		/// </summary>
		public async Task<byte[]> TryGetSoftwareAsync(string serial)
		{
			byte[] software = null;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var httpResponse = await client.GetAsync(HttpPaths.UriPathGetSoftware + "/" + serial).ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var reader = new BinaryReader(httpResponse.Content.ReadAsStreamAsync().Result);
						var fileBuffer = reader.ReadBytes((int)reader.BaseStream.Length);
						software = fileBuffer;
					}
				}
			}
			catch (Exception ex)
			{
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryGetSoftwareAsync)));
			}

			return software;
		}

		/// <summary>
		/// Downloads the audio package for a serial. It returns null on a non-success status, an
		/// empty body, the 30-minute cancellation or any other exception, and the bytes otherwise.
		/// </summary>
		public async Task<byte[]> TryGetAudioAsync(string serial)
		{
			byte[] audio = null;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					// The client timeout is switched off, so the only limit on the request is the
					// 30-minute token below.
					client.Timeout = Timeout.InfiniteTimeSpan;

					using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30)))
					{
						var url = HttpPaths.UriPathGetAudio + "/" + serial;

						Log.AddInfo($"[USB_SYNC_AUDIO_REQUEST] sn={serial} url={url}");

						// SendAsync waits for the whole response by default, so the token covers
						// the full download, not just the headers.
						using (var request = new HttpRequestMessage(HttpMethod.Get, url))
						using (var httpResponse = await client
							.SendAsync(request, cts.Token)
							.ConfigureAwait(false))
						{
							// The content type and declared length are only logged; neither
							// affects whether the bytes are accepted.
							var contentType = httpResponse.Content.Headers.ContentType?.MediaType ?? "";
							var contentLength = httpResponse.Content.Headers.ContentLength;

							var responseBytes = await httpResponse.Content
								.ReadAsByteArrayAsync()
								.ConfigureAwait(false);

							Log.AddInfo(
								"[USB_SYNC_AUDIO_RESPONSE] " +
								$"sn={serial} " +
								$"http={(int)httpResponse.StatusCode} " +
								$"status={httpResponse.StatusCode} " +
								$"success={httpResponse.IsSuccessStatusCode} " +
								$"contentType={contentType} " +
								$"contentLength={contentLength?.ToString() ?? "null"} " +
								$"bytes={(responseBytes != null ? responseBytes.Length : 0)}");

							// Error bodies are decoded as UTF-8 and cut to their first 500
							// characters, so a large error page still gives a short log line.
							if (!httpResponse.IsSuccessStatusCode)
							{
								string errorBody = "";

								try
								{
									errorBody = Encoding.UTF8.GetString(responseBytes ?? new byte[0]);

									if (errorBody.Length > 500)
										errorBody = errorBody.Substring(0, 500);
								}
								catch
								{
									errorBody = "<non-text-body>";
								}

								Log.AddError(
									"[USB_SYNC_AUDIO_HTTP_ERROR] " +
									$"sn={serial} " +
									$"http={(int)httpResponse.StatusCode} " +
									$"body={errorBody}");

								return null;
							}

							// A success status with no bytes is treated as a failure and returns
							// null.
							if (responseBytes == null || responseBytes.Length == 0)
							{
								Log.AddError($"[USB_SYNC_AUDIO_EMPTY] sn={serial}");
								return null;
							}

							// Only logged. The check compares just the first two bytes with the
							// two that ZIP archives begin with, while requiring at least four
							// bytes, and a mismatch does not reject the data.
							bool looksLikeZip =
								responseBytes.Length >= 4 &&
								responseBytes[0] == 0x50 &&
								responseBytes[1] == 0x4B;

							Log.AddInfo(
								"[USB_SYNC_AUDIO_BYTES] " +
								$"sn={serial} " +
								$"bytes={responseBytes.Length} " +
								$"looksLikeZip={looksLikeZip} " +
								$"first4={BitConverter.ToString(responseBytes.Take(4).ToArray())}");

							try
							{
								// Writes a copy of the bytes to the temp folder, named with the
								// serial and the local time to the second. A failure here is
								// logged and does not stop the bytes from being returned.
								var tempZipPath = System.IO.Path.Combine(
									System.IO.Path.GetTempPath(),
									$"rdn_audio_{serial}_{DateTime.Now:yyyyMMdd_HHmmss}.zip");

								System.IO.File.WriteAllBytes(tempZipPath, responseBytes);

								Log.AddInfo(
									"[USB_SYNC_AUDIO_DEBUG_ZIP] " +
									$"sn={serial} path={tempZipPath}");
							}
							catch (Exception debugEx)
							{
								Log.AddError(
									"[USB_SYNC_AUDIO_DEBUG_ZIP_ERROR] " +
									$"sn={serial} error={debugEx.Message}");
							}

							audio = responseBytes;
						}
					}
				}
			}
			catch (OperationCanceledException ex)
			{
				Log.AddError(
					"[USB_SYNC_AUDIO_TIMEOUT] " +
					$"sn={serial} error={ex.Message}");
			}
			catch (Exception ex)
			{
				Log.AddError($"[USB_SYNC_AUDIO_EXCEPTION] sn={serial} error={ex}");
			}

			return audio;
		}



		/// <summary>
		/// Returns the parsed list on a 2xx response. It returns null on 412 or on an exception,
		/// and the initial empty list for any other failing status, so callers can tell these cases
		/// apart.
		/// </summary>
		public async Task<List<DeviceDataResponseV2>> TryListDevices()
		{
			List<DeviceDataResponseV2> result = new List<DeviceDataResponseV2>();

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var httpResponse = await client.GetAsync(HttpPaths.UriPathListDevices).ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var response = JsonConvert.DeserializeObject<List<DeviceDataResponseV2>>(httpResponse.Content.ReadAsStringAsync().Result);

						result = response;
					}
					else
					{
						// Only 412 is logged and turned into null; other failure codes fall
						// through silently.
						if (httpResponse.StatusCode == HttpStatusCode.PreconditionFailed)
						{
							Log.AddInfo("List Devices Status Error: " + httpResponse.StatusCode.ToString());
							result = null;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.AddInfo("EXCEPTION LIST DEVICES");
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryListDevices)));

				result = null;
			}

			return result;
		}

		/// <summary>
		/// Posts configuration data to the software check path and returns true only when the 2xx
		/// body is exactly "true". Case and surrounding whitespace are not tolerated, so "True" or
		/// "true\n" give false.
		/// </summary>
		public async Task<bool> TryCheckSoftware(string configurationId, string serial, byte[] data)
		{
			bool result = false;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var configurationData = new ConfigurationData(configurationId, serial, data);
					if (configurationData != null)
					{
						var json = JsonConvert.SerializeObject(configurationData);
						var content = new StringContent(json, Encoding.UTF8, _jsonMediaType);
						var httpResponse = await client.PostAsync(HttpPaths.UriPathCheckSoftware, content).ConfigureAwait(false);
						if (httpResponse.IsSuccessStatusCode)
						{
							var response = httpResponse.Content.ReadAsStringAsync();
							result = response.Result.Equals("true");
						}
					}
				}
			}
			catch (Exception ex)
			{
				result = false;
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryCheckSoftware)));
			}

			return result;
		}

		/// <summary>
		/// Same request and strict "true" comparison as TryCheckSoftware, but against the
		/// configuration check path, with the server's answer and any exception logged.
		/// </summary>
		public async Task<bool> TryCheckConfig(string configurationId, string serial, byte[] data)
		{
			bool result = false;
			Log.AddInfo("Intento de comprobar cfg sn: " + serial + "datos " + data?.ToString() + "id " + configurationId);
			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var configurationData = new ConfigurationData(configurationId, serial, data);
					if (configurationData != null)
					{
						var json = JsonConvert.SerializeObject(configurationData);
						var content = new StringContent(json, Encoding.UTF8, _jsonMediaType);
						var httpResponse = await client.PostAsync(HttpPaths.UriPathCheckConfig, content).ConfigureAwait(false);
						if (httpResponse.IsSuccessStatusCode)
						{
							var response = httpResponse.Content.ReadAsStringAsync();
							Log.AddInfo("Respuesta del servicio de cfg " + response.Result);
							result = response.Result.Equals("true");
						}
					}
				}
			}
			catch (Exception ex)
			{
				result = false;
				Log.AddInfo("Excepción en la petición de cfg" + ex);
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryCheckConfig)));
			}

			return result;
		}

		/// <summary>
		/// Returns false for a null request without sending anything, and also for any non-success
		/// status or exception.
		/// </summary>
		public async Task<bool> TryUpdateStatus(UpdateStatusRequest updateStatus)
		{
			bool result = false;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					if (updateStatus != null)
					{
						var json = JsonConvert.SerializeObject(updateStatus);
						var content = new StringContent(json, Encoding.UTF8, _jsonMediaType);

						var httpResponse = await client
							.PostAsync(HttpPaths.UriPathUpdateStatus, content)
							.ConfigureAwait(false);

						var body = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

						Log.AddInfo(
							"[UPDATE_STATUS_RESPONSE] " +
							$"http={(int)httpResponse.StatusCode} " +
							$"status={httpResponse.StatusCode} " +
							$"success={httpResponse.IsSuccessStatusCode} " +
							$"body={body}");

						if (httpResponse.IsSuccessStatusCode)
						{
							// The body is trimmed and compared ignoring case, so " TRUE\n" counts
							// as true here, unlike the exact match in TryCheckSoftware and
							// TryCheckConfig.
							result = string.Equals(body?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
						}
						else
						{
							result = false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				result = false;
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryUpdateStatus)));
			}

			return result;
		}

		/// <summary>
		/// Returns the parsed version on a 2xx response. It returns null on 412 or on an exception,
		/// and a freshly constructed default object for other failing statuses.
		/// </summary>
		public async Task<BravoLin.Utils.WebClient.Objects.Response.VersionUsbSyncResponse> TryGetVersion()
		{
			BravoLin.Utils.WebClient.Objects.Response.VersionUsbSyncResponse result = new BravoLin.Utils.WebClient.Objects.Response.VersionUsbSyncResponse();

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var httpResponse = await client.GetAsync(HttpPaths.UriPathCheckUsbSyncVersion).ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						result = JsonConvert.DeserializeObject<BravoLin.Utils.WebClient.Objects.Response.VersionUsbSyncResponse>(httpResponse.Content.ReadAsStringAsync().Result);
					}
					else
					{
						if (httpResponse.StatusCode == HttpStatusCode.PreconditionFailed)
						{
							Log.AddError(httpResponse.StatusCode.ToString());
							result = null;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.AddInfo("EXCEPTION LIST DEVICES");
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryGetVersion)));

				result = null;
			}

			return result;
		}

		/// <summary>
		/// The default result already carries the MAC and SSID that were sent, so a non-412 failure
		/// still returns them. A 412 or an exception gives null.
		/// </summary>
		public async Task<BravoLin.Utils.WebClient.Objects.Response.WifiUpdateResponse> TryWifiSetupUpload(string deviceSN, string MAC, string SSID)
		{
			BravoLin.Utils.WebClient.Objects.Response.WifiUpdateResponse result = new BravoLin.Utils.WebClient.Objects.Response.WifiUpdateResponse { MAC = MAC, SSID = SSID };

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var json = JsonConvert.SerializeObject(BravoLin.Utils.WebClient.Objects.WifiRequest.GetWifiDataRequest(SSID, MAC));
					var content = new StringContent(json, Encoding.UTF8, _jsonMediaType);
					// The serial is appended straight after the path with no separator. The same
					// path plus serial is read back with GET in
					// TryValidateWifiConfigurationResult.
					var httpResponse = await client.PostAsync(HttpPaths.UriPathWifiSetUpConfigUpload + deviceSN, content).ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var response = JsonConvert.DeserializeObject<BravoLin.Utils.WebClient.Objects.Response.WifiUpdateResponse>(httpResponse.Content.ReadAsStringAsync().Result);
						result = response;
					}
					else
					{
						if (httpResponse.StatusCode == HttpStatusCode.PreconditionFailed)
						{
							Log.AddError(httpResponse.StatusCode.ToString());
							result = null;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.AddInfo("EXCEPTION Upload Wifi Setup");
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryWifiSetupUpload)));

				result = null;
			}

			return result;
		}

		/// <summary>
		/// Sends the configuration bytes and serial to the Wi-Fi configuration check. It follows
		/// the same pattern: the parsed response on 2xx, null on 412 or an exception, and a default
		/// object otherwise.
		/// </summary>
		public async Task<BravoLin.Utils.WebClient.Objects.Response.CheckCFGResponse> TryCheckDeviceCFG(byte[] cfg, string deviceSN)
		{
			BravoLin.Utils.WebClient.Objects.Response.CheckCFGResponse result = new BravoLin.Utils.WebClient.Objects.Response.CheckCFGResponse();

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var json = JsonConvert.SerializeObject(BravoLin.Utils.WebClient.Objects.Requests.CheckCFGRequest.GetcfgCheckDataRequest(cfg, deviceSN));
					var content = new StringContent(json, Encoding.UTF8, _jsonMediaType);
					var httpResponse = await client.PostAsync(HttpPaths.UriPathCheckCFGWifi, content).ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var response = JsonConvert.DeserializeObject<BravoLin.Utils.WebClient.Objects.Response.CheckCFGResponse>(httpResponse.Content.ReadAsStringAsync().Result);
						result = response;
					}
					else
					{
						if (httpResponse.StatusCode == HttpStatusCode.PreconditionFailed)
						{
							Log.AddInfo("Check CFG response status: " + httpResponse.StatusCode.ToString());
							result = null;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.AddInfo("EXCEPTION Upload Wifi Setup");
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryCheckDeviceCFG)));

				result = null;
			}

			return result;
		}

		/// <summary>
		/// Reads back a device's Wi-Fi configuration state from the same path the upload posts to,
		/// with the same null-versus-default rules as the other device calls.
		/// </summary>
		public async Task<DeviceDataResponseV2> TryValidateWifiConfigurationResult(string deviceSN)
		{
			DeviceDataResponseV2 result = new DeviceDataResponseV2();
			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var httpResponse = await client.GetAsync(HttpPaths.UriPathWifiSetUpConfigUpload + deviceSN).ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var response = JsonConvert.DeserializeObject<DeviceDataResponseV2>(httpResponse.Content.ReadAsStringAsync().Result);
						// A missing last synchronisation time is replaced with a fixed early date,
						// so callers reading it always get a value.
						if(!response.last_wifi_synchronization.HasValue){
							response.last_wifi_synchronization = new DateTime(2010, 1, 1);
						}
						result = response;
					}
					else
					{
						if (httpResponse.StatusCode == HttpStatusCode.PreconditionFailed)
						{
							Log.AddInfo("Request Validation Wifi Conf status: " + httpResponse.StatusCode.ToString());
							result = null;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.AddInfo("EXCEPTION Upload Wifi Setup");
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryValidateWifiConfigurationResult)));

				result = null;
			}

			return result;
		}

		/// <summary>
		/// Downloads an episode PDF as raw bytes. It returns null on any failing status or
		/// exception, and the error log includes the full request path.
		/// </summary>
		public async Task<byte[]> TryGetEpisodePDFAsync(string episodeID)
		{
			byte[] episodeFile = null;

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					// The episode id is appended straight after the base path and followed by
					// "/pdf", with no separator added before the id.
					var httpResponse = await client.GetAsync(HttpPaths.UriPathEmergencyEpisodes+episodeID+ "/pdf").ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var reader = new BinaryReader(httpResponse.Content.ReadAsStreamAsync().Result);
						var fileBuffer = reader.ReadBytes((int)reader.BaseStream.Length);
						episodeFile = fileBuffer;
					}
				}
			}
			catch (Exception ex)
			{
				Log.AddError("Error durante petición de descarga de episodios "+episodeID+"PAth: " + HttpPaths.UriPathEmergencyEpisodes + episodeID + "/pdf - "+ex.Message);
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryGetEpisodePDFAsync)));
			}

			return episodeFile;
		}

		/// <summary>
		/// Returns the parsed list on a 2xx response. Otherwise it returns an empty default object,
		/// not null, so callers should not treat null as the failure signal here.
		/// </summary>
		public async Task<BravoLin.Utils.WebClient.Objects.Response.DeviceEpisodesListResponse> TryGetEpisodeListAsync(string deviceSN)
		{
			BravoLin.Utils.WebClient.Objects.Response.DeviceEpisodesListResponse episodeList = new BravoLin.Utils.WebClient.Objects.Response.DeviceEpisodesListResponse();

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var httpResponse = await client.GetAsync(HttpPaths.UriPathEmergencyEpisodes + deviceSN + "/list").ConfigureAwait(false);
					if (httpResponse.IsSuccessStatusCode)
					{
						var response = JsonConvert.DeserializeObject<BravoLin.Utils.WebClient.Objects.Response.DeviceEpisodesListResponse>(httpResponse.Content.ReadAsStringAsync().Result);
						episodeList = response;
					}
				}
			}
			catch (Exception ex)
			{
				Log.AddError("Error durante petición de listar episodios "+deviceSN + " - " + ex.Message);
				Serilog.Log.Logger.Error(ex.FormatToLog(nameof(Client), nameof(TryGetEpisodeListAsync)));
			}

			return episodeList;
		}




		/// <summary>
		/// The result is set up with success 0 and the requested serial. A failing status or an
		/// exception sets success to -1, and a 2xx body that deserialises to null falls back to
		/// this object with success still 0.
		/// </summary>
		public async Task<DeviceViewerInfoResponse> TryGetDeviceViewerInfoAsync(string deviceSN)
		{

			var result = new DeviceViewerInfoResponse
			{
				success = 0,
				serial = deviceSN
			};

			try
			{
				using (var clientHandler = HttpRequestBuilder.GetHttpClientHandler())
				using (var client = HttpRequestBuilder.GetHttpClient(_authToken, clientHandler))
				{
					var url = HttpPaths.UriPathDeviceViewerInfo + "/" + deviceSN;

					var httpResponse = await client.GetAsync(url).ConfigureAwait(false);

					var body = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

					Log.AddInfo(
						"[DEVICE_VIEWER_INFO_RESPONSE] " +
						$"sn={deviceSN} " +
						$"http={(int)httpResponse.StatusCode} " +
						$"status={httpResponse.StatusCode} " +
						$"success={httpResponse.IsSuccessStatusCode} " +
						$"body={body}");

					if (httpResponse.IsSuccessStatusCode)
					{
						var response = JsonConvert.DeserializeObject<DeviceViewerInfoResponse>(body);

						// The deserialised response replaces the fallback entirely, so its serial
						// is whatever the server sent.
						return response ?? result;
					}

					result.success = -1;
					return result;
				}
			}
			catch (Exception ex)
			{
				result.success = -1;

				Log.AddError("Error durante petición de información del visor de equipos " + deviceSN + " - " + ex.Message);
				Serilog.Log.Logger.Error(ex.FormatToLog(
					nameof(Client),
					nameof(TryGetDeviceViewerInfoAsync)));
			}

			return result;
		}

		/// <summary>
		/// The media type of every JSON request body built in this class. Being public and static,
		/// it is shared by all instances.
		/// </summary>
		public static string _jsonMediaType = "application/json";
	}
}
