/*
 * What the files use from newer .NET that net48 lacks and the Polyfill package does not bring: each
 * piece is the smallest body that lets the calling line stand as written.
 */
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Cablink.Server
{
    /// <summary>Stands for the class that the WinForms generator writes on newer .NET.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    // Bodies that the regex and interop source generators write on newer .NET.
    public sealed partial class ChatServer
    {
        private static readonly Regex _usernameRegex = new("^[\\p{L}\\p{N}._-]{2,32}$", RegexOptions.Compiled);
        private static partial Regex UsernameRegex() => _usernameRegex;
    }

    internal static partial class NativeConsole
    {
        [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AttachConsoleImport(int processId);

        private static partial bool AttachConsole(int processId) => AttachConsoleImport(processId);
    }

    /// <summary>net48's SslStream has no DisposeAsync, which <c>await using</c> needs.</summary>
    internal sealed class SslStream(Stream innerStream, bool leaveInnerStreamOpen)
        : System.Net.Security.SslStream(innerStream, leaveInnerStreamOpen), IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            Dispose();
            return default;
        }
    }

    internal sealed class SslServerAuthenticationOptions
    {
        public X509Certificate? ServerCertificate { get; set; }
        public bool ClientCertificateRequired { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
    }

    internal static class Net48Extensions
    {
        public static Task AuthenticateAsServerAsync(this SslStream ssl, SslServerAuthenticationOptions options,
                                                     CancellationToken token) =>
            ssl.AuthenticateAsServerAsync(options.ServerCertificate, options.ClientCertificateRequired,
                                          options.EnabledSslProtocols, false).WaitAsync(token);

        public static Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken token) =>
            listener.AcceptTcpClientAsync().WaitAsync(token);

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }
    }
}

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern) : Attribute
    {
        public string Pattern { get; } = pattern;
    }
}

namespace System.Runtime.InteropServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class LibraryImportAttribute(string libraryName) : Attribute
    {
        public string LibraryName { get; } = libraryName;
    }
}

namespace System
{
    /// <summary>A calendar date without a time of day, kept as a midnight <see cref="DateTime"/>.</summary>
    [JsonConverter(typeof(DateOnlyJsonConverter))]
    public readonly record struct DateOnly(DateTime Date)
    {
        public static DateOnly ParseExact(string s, string format) =>
            new(DateTime.ParseExact(s, format, CultureInfo.InvariantCulture).Date);

        public string ToString(string format) => Date.ToString(format, CultureInfo.InvariantCulture);

        public override string ToString() => ToString("yyyy-MM-dd");
    }

    /// <summary>Writes and reads <see cref="DateOnly"/> as yyyy-MM-dd, as newer System.Text.Json does.</summary>
    public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try { return DateOnly.ParseExact(reader.GetString()!, "yyyy-MM-dd"); }
            catch (FormatException ex) { throw new JsonException(ex.Message, ex); }
        }

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("yyyy-MM-dd"));
    }
}
