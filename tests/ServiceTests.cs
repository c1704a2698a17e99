/*
 * Checks the PlatformServices helpers one at a time. These are: file storage under Library/Caches,
 * versions read from Info.plist, gzip streams, and a web poster against a local HttpListener. They
 * also cover the stopwatch and epoch clock, the text hash, exception report text and the loaded
 * assemblies. Every test starts the services through Host, in the example's sandbox.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Example;
using Xunit;

namespace Tests
{
	public class ServiceTests
	{
		[Fact]
		public void FilesAreStoredInLibraryCachesBesideDocuments()
		{
			var services = Host.Start();
			var caches = Path.Combine(Program.LaySandbox(), "Library", "Caches");
			// The sandbox is shared between tests and the listing checks below compare exact
			// names, so leftover cache files are removed first; a missing directory gives an empty
			// array.
			foreach (var file in Directory.Exists(caches) ? Directory.GetFiles(caches) : new string[0])
			{
				File.Delete(file);
			}

			using (var stream = services.GetFileWriteStream("first").Result)
			{
				stream.Write(new byte[] {1, 2, 3});
			}
			using (var stream = services.GetFileWriteStreamBlocking("second"))
			{
				stream.Write(Encoding.UTF8.GetBytes("second file, longer at first"));
			}
			// The second write is shorter than the first, so reading back exactly "second file"
			// shows that opening for write truncates.
			using (var stream = services.GetFileWriteStreamBlocking("second"))
			{
				stream.Write(Encoding.UTF8.GetBytes("second file"));
			}

			using (var stream = services.GetFileReadStream("second").Result)
			{
				Assert.Equal("second file", new StreamReader(stream).ReadToEnd());
			}
			// Reading a name never written gives an empty stream and, as the listing below shows,
			// leaves a file named "missing" behind.
			using (var stream = services.GetFileReadStream("missing").Result)
			{
				Assert.Equal(0, stream.Length);
			}
			// The listing holds paths, so the names are reduced with Path.GetFileName and sorted
			// before comparison.
			Assert.Equal(new[] {"first", "missing", "second"}, services.GetDirectoryListing().Select(Path.GetFileName).OrderBy(n => n));
			Assert.True(File.Exists(Path.Combine(caches, "first")));

			services.DeleteFile("first");
			// Deleting a name that was never written must not throw.
			services.DeleteFile("never written");
			Assert.Equal(new[] {"missing", "second"}, services.GetDirectoryListing().Select(Path.GetFileName).OrderBy(n => n));
		}

		[Fact]
		public void AppVersionsComeFromInfoPlist()
		{
			var services = Host.Start();
			// Host.Start writes an Info.plist with no keys, which gives these defaults.
			Assert.Equal("0.0.0", services.GetAppVersion());
			Assert.Equal("", services.GetAppExtraVersion());

			// Rewriting the plist after start changes the next answers, so the versions are read
			// on each call; CFBundleVersion feeds GetAppVersion and CFBundleShortVersionString
			// feeds GetAppExtraVersion.
			Program.WriteInfoPlist("<key>CFBundleVersion</key><string>2.4.1</string><key>CFBundleShortVersionString</key><string>2.4</string>");
			Assert.Equal("2.4.1", services.GetAppVersion());
			Assert.Equal("2.4", services.GetAppExtraVersion());
		}

		[Fact]
		public void CompressedStreamsAreGzip()
		{
			var text = "a report, a report, a report, a report";
			var services = Host.Start();
			Assert.True(services.IsCompressedStreamSupported());

			var compressed = new MemoryStream();
			// Disposing the compressing stream writes its remaining data before the bytes are
			// taken.
			using (var zip = services.GetCompressedStream(compressed, CompressionMode.Compress))
			{
				zip.Write(Encoding.UTF8.GetBytes(text));
			}
			var bytes = compressed.ToArray();
			// A gzip stream opens with these two header bytes.
			Assert.Equal(new byte[] {0x1f, 0x8b}, bytes.Take(2));
			using (var unzip = services.GetCompressedStream(new MemoryStream(bytes), CompressionMode.Decompress))
			{
				Assert.Equal(text, new StreamReader(unzip).ReadToEnd());
			}
		}

		[Fact]
		public void TheWebPosterPostsAndSurfacesErrorStatuses()
		{
			// Binding port 0 lets the system pick a free port, and stopping the listener frees it
			// for HttpListener.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			var url = "http://127.0.0.1:" + port + "/";
			var server = new HttpListener();
			server.Prefixes.Add(url);
			server.Start();
			// The server answers each request with its method and its upper-cased body, using
			// status 500 for a body of "fail" and 200 otherwise; the loop ends once the server is
			// closed.
			var serving = Task.Run(() =>
			{
				while (server.IsListening)
				{
					var context = server.GetContext();
					var body = new StreamReader(context.Request.InputStream).ReadToEnd();
					context.Response.StatusCode = body == "fail" ? 500 : 200;
					var reply = Encoding.UTF8.GetBytes(context.Request.HttpMethod + " " + body.ToUpperInvariant());
					context.Response.OutputStream.Write(reply);
					context.Response.Close();
				}
			});
			var poster = Host.Start().CreateWebPoster();

			Assert.Equal("POST HELLO", poster.Post(new Uri(url), "hello"));
			// A path under the prefix is served by the same loop.
			Assert.Equal("POST {\"A\":1}", poster.Post(new Uri(url + "api"), "{\"a\":1}"));
			// An error status surfaces as a WebException that carries the server's response.
			var error = Assert.Throws<WebException>(() => poster.Post(new Uri(url), "fail"));
			Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse) error.Response).StatusCode);
			server.Close();
		}

		[Fact]
		public void TheStopwatchAndTheEpochClockMeasureTime()
		{
			var services = Host.Start();
			var stopwatch = services.GetStopwatch();
			// The epoch clock must be within one second of the system's UTC time.
			Assert.InRange(services.GetMilliSecondsSinceEpoch() - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -1000, 1000);

			stopwatch.Start();
			Thread.Sleep(100);
			stopwatch.Stop();
			var elapsed = stopwatch.ElapsedMilliseconds;
			// Waiting after Stop and finding the same elapsed time shows that Stop freezes the
			// count.
			Thread.Sleep(50);

			Assert.InRange(elapsed, 100, 1000);
			Assert.Equal(elapsed, stopwatch.ElapsedMilliseconds);
		}

		[Fact]
		public void TheHashIsSha512OfTheUtf16Text()
		{
			// The expected text is 64 hash bytes as upper-case hex pairs joined by hyphens.
			Assert.Equal("AD-D8-B8-15-4D-F7-A7-34-D2-94-7A-98-1F-4E-61-C5-36-67-10-D6-10-04-0E-5B-54-89-4D-10-06-E8-92-83-CB-A0-82-28-7E-D5-DD-4C-25-CD-AA-5A-F5-6D-24-AB-9F-BE-DC-56-89-71-30-B0-B5-F3-E5-0C-7F-9E-E6-DF", Host.Start().GenerateHash("abc"));
		}

		[Fact]
		public void TheExceptionReportHoldsTypesMessagesAndStackTraces()
		{
			// The nested throws give an outer exception with an inner one, both with real stack
			// traces.
			Exception thrown = null;
			try
			{
				try
				{
					throw new ArgumentException("inner cause");
				}
				catch (Exception inner)
				{
					throw new InvalidOperationException("outer failure", inner);
				}
			}
			catch (Exception e)
			{
				thrown = e;
			}

			var report = Host.Start().GetExceptionProcessor().ProcessException(thrown);

			Assert.StartsWith("System.InvalidOperationException: outer failure", report);
			Assert.Contains("System.ArgumentException: inner cause", report);
			// The report must include a frame naming this test method.
			Assert.Contains("at Tests.ServiceTests.TheExceptionReportHoldsTypesMessagesAndStackTraces", report);
		}

		[Fact]
		public void AssembliesAreThoseLoadedInTheApp()
		{
			// Both the library's assembly and this test assembly must be in the list.
			var assemblies = Host.Start().GetAssemblies();

			Assert.Contains(typeof(Xamarin.InsightsCore.PlatformServices).Assembly, assemblies);
			Assert.Contains(typeof(ServiceTests).Assembly, assemblies);
		}
	}
}
