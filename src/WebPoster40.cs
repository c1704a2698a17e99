/*
 * Sends the body as UTF-8 in a POST and returns the response body as text. A failing status makes
 * GetResponse throw before any text is read.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Xamarin.InsightsCore
{
	internal interface IWebPoster
	{
		string Post(Uri url, string body);
	}

	/// <summary>
	/// Posts with HttpWebRequest; an error status surfaces as its WebException.
	/// </summary>
	internal class WebPoster40 : IWebPoster
	{
		public string Post(Uri url, string body)
		{
			var request = (HttpWebRequest) WebRequest.Create(url);
			request.Method = "POST";
			var bytes = Encoding.UTF8.GetBytes(body);
			// The length counts bytes, not characters ("é" is two bytes), and must be set before
			// the request stream is opened.
			request.ContentLength = bytes.Length;
			using (var requestStream = request.GetRequestStream())
			{
				requestStream.Write(bytes, 0, bytes.Length);
			}
			using (var response = request.GetResponse())
			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				return reader.ReadToEnd();
			}
		}
	}
}
