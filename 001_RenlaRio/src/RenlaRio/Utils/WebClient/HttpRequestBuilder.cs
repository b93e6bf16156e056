using BravoLin.Properties;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace RenlaRio.Utils.WebClient
{
	/// <summary>
	/// Builds the handler and HttpClient of one cloud call. The client's base address is the
	/// ApiBaseUrl setting, and HttpPaths are relative to it. The caller disposes both.
	/// </summary>
	public static class HttpRequestBuilder
	{
		public static HttpClientHandler GetHttpClientHandler()
		{
			return new HttpClientHandler();
		}

		/// <summary>
		/// A client without credentials, for the login calls.
		/// </summary>
		public static HttpClient GetHttpClient(HttpClientHandler handler)
		{
			return GetHttpClient(null, handler);
		}

		/// <summary>
		/// A client that sends "Authorization: Bearer authToken" when a token is given.
		/// </summary>
		public static HttpClient GetHttpClient(string authToken, HttpClientHandler handler)
		{
			var client = new HttpClient(handler, false)
			{
				BaseAddress = new Uri(Settings.Default.ApiBaseUrl)
			};

			if (!string.IsNullOrEmpty(authToken))
			{
				client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
			}

			return client;
		}
	}
}
