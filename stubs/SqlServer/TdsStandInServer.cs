// Stand-in for Microsoft SQL Server on machines that have none; it is not a database engine. It
// speaks just enough TDS for what SqlServerBackupSource sends through Microsoft.Data.SqlClient:
// pre-login and login without encryption (clients must use Encrypt=False), a SQL batch that
// selects from sys.databases, and sp_executesql RPCs of "BACKUP DATABASE @db TO DISK = @path".
// Each file in the folder it serves is one user database, named by the file name; a backup copies
// that file's bytes to the requested path. Everything else is answered with a TDS error.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace BackupAgent.Stubs;

/// <summary>
/// Accepts loopback connections in a background loop and serves each on its own task, reading one
/// whole TDS message and writing one reply, in packets of up to 4096 bytes, before reading the
/// next. Unlike SQL Server, it never reads the login record: any user name and password get the
/// same successful reply, with master as the current database. Failures come back as a severity-16
/// error token followed by a failed DONE or DONEPROC, and the connection stays open.
/// </summary>
public sealed class TdsStandInServer : IDisposable
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Login7 = 0x10, PreLogin = 0x12;
    private const int PacketSize = 4096;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _databaseFolder;

    public TdsStandInServer(string databaseFolder)
    {
        _databaseFolder = databaseFolder;
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public string ConnectionString => $"Server=127.0.0.1,{Port};User ID=sa;Password=stand-in;Encrypt=False;Connect Timeout=10";

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            while (await ReadMessageAsync(stream) is { } message)
            {
                var (type, body) = message;
                // An attention (cancel) message also gets the error reply below, whereas SQL
                // Server acknowledges it with a DONE token marked as an attention.
                var reply = type switch
                {
                    PreLogin => PreLoginReply(),
                    Login7 => LoginReply(),
                    SqlBatch => Batch(Encoding.Unicode.GetString(body, BitConverter.ToInt32(body, 0), body.Length - BitConverter.ToInt32(body, 0))),
                    Rpc => Call(body),
                    _ => Error($"The stand-in does not handle TDS message type {type}.", 0xFD)
                };
                await WriteMessageAsync(stream, reply);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
    }

    /// <summary>A client message, put together from its packets; null when the client has gone.</summary>
    private static async Task<(byte Type, byte[] Body)?> ReadMessageAsync(NetworkStream stream)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            try { await stream.ReadExactlyAsync(header); }
            catch (EndOfStreamException) { return null; }
            var payload = new byte[((header[2] << 8) | header[3]) - header.Length];
            await stream.ReadExactlyAsync(payload);
            body.Write(payload);
            if ((header[1] & 0x01) != 0) return (header[0], body.ToArray());
        }
    }

    private static async Task WriteMessageAsync(NetworkStream stream, byte[] message)
    {
        byte packetId = 1;
        for (var offset = 0; offset < message.Length || offset == 0; offset += PacketSize - 8)
        {
            var length = Math.Min(PacketSize - 8, message.Length - offset);
            var last = offset + length >= message.Length;
            byte[] header = [TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 52, packetId++, 0];
            await stream.WriteAsync(header);
            await stream.WriteAsync(message.AsMemory(offset, length));
            if (last) break;
        }
    }

    /// <summary>Options: version 16.0, encryption not supported, instance matched, no thread id, no MARS.</summary>
    private static byte[] PreLoginReply()
    {
        byte[][] options = [[16, 0, 0x07, 0xD0, 0, 0], [2], [0], [], [0]];
        var reply = new MemoryStream();
        var dataOffset = options.Length * 5 + 1;
        for (var token = 0; token < options.Length; token++)
        {
            reply.Write([(byte)token, (byte)(dataOffset >> 8), (byte)dataOffset, 0, (byte)options[token].Length]);
            dataOffset += options[token].Length;
        }

        reply.WriteByte(0xFF);
        foreach (var option in options) reply.Write(option);
        return reply.ToArray();
    }

    private static byte[] LoginReply()
    {
        var tokens = new TokenWriter();
        tokens.WithLength(0xE3, w => { w.Write((byte)1); w.BVarChar("master"); w.BVarChar("master"); });
        tokens.WithLength(0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0); });
        tokens.WithLength(0xE3, w => { w.Write((byte)4); w.BVarChar(PacketSize.ToString()); w.BVarChar(PacketSize.ToString()); });
        // Interface T-SQL, TDS 7.4 (written high byte first), program name and version 16.0.2000.
        tokens.WithLength(0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); w.BVarChar("TDS stand-in"); w.Write(new byte[] { 16, 0, 0x07, 0xD0 }); });
        tokens.Done(0xFD, 0, 0);
        return tokens.ToArray();
    }

    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    /// <summary>The database list: one nvarchar(128) column "name", a row per file in the folder.</summary>
    private byte[] Batch(string sql)
    {
        // Any batch mentioning FROM sys.databases gets the same one-column list of files; unlike
        // SQL Server, the select list, filters and any other statements in the batch are ignored.
        if (!Regex.IsMatch(sql, @"\bFROM\s+sys\.databases\b", RegexOptions.IgnoreCase))
        {
            return Error("The stand-in answers only a SELECT from sys.databases as a batch.", 0xFD);
        }

        var names = Directory.GetFiles(_databaseFolder).Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase).ToList();
        var tokens = new TokenWriter();
        tokens.Write((byte)0x81);
        tokens.Write((ushort)1);
        tokens.Write(0u);
        tokens.Write((ushort)0);
        tokens.Write((byte)0xE7);
        tokens.Write((ushort)256);
        tokens.Write(Collation);
        tokens.BVarChar("name");
        foreach (var name in names)
        {
            tokens.Write((byte)0xD1);
            tokens.Write((ushort)(name!.Length * 2));
            tokens.Write(Encoding.Unicode.GetBytes(name));
        }

        tokens.Done(0xFD, 0x10, (ulong)names.Count);
        return tokens.ToArray();
    }

    /// <summary>
    /// sp_executesql (procedure id 10): the statement, the parameter list, then the named values,
    /// all nvarchar of up to 4000 characters as SqlClient sends them.
    /// </summary>
    private byte[] Call(byte[] body)
    {
        var reader = new BinaryReader(new MemoryStream(body), Encoding.Unicode);
        reader.BaseStream.Position = reader.ReadInt32();
        if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
        {
            return Error("The stand-in handles only sp_executesql calls.", 0xFE);
        }

        reader.ReadUInt16();
        var parameters = new List<(string Name, string? Value)>();
        while (reader.BaseStream.Position < body.Length)
        {
            var name = new string(reader.ReadChars(reader.ReadByte()));
            reader.ReadByte();
            if (reader.ReadByte() != 0xE7)
            {
                return Error($"The stand-in takes only nvarchar parameters ({name}).", 0xFE);
            }

            reader.ReadBytes(7);
            var length = reader.ReadUInt16();
            parameters.Add((name, length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length))));
        }

        var backup = Regex.Match(parameters[0].Value ?? string.Empty, @"^\s*BACKUP\s+DATABASE\s+(@\w+)\s+TO\s+DISK\s*=\s*(@\w+)\s*;?\s*$", RegexOptions.IgnoreCase);
        if (!backup.Success)
        {
            return Error("The stand-in runs only BACKUP DATABASE @db TO DISK = @path.", 0xFE);
        }

        string? Value(string name) => parameters.Skip(2).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
        var database = Value(backup.Groups[1].Value) ?? string.Empty;
        var target = Value(backup.Groups[2].Value) ?? string.Empty;
        var source = Path.Combine(_databaseFolder, database);
        if (database.Length == 0 || Path.GetFileName(database) != database || !File.Exists(source))
        {
            return Error($"Database '{database}' does not exist. Make sure that the name is entered correctly.", 0xFE, 911);
        }

        try
        {
            // File.Copy does not overwrite, so an existing backup file gives error 3201 here,
            // whereas SQL Server by default appends another backup set to it.
            File.Copy(source, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Error($"Cannot open backup device '{target}'. {ex.Message}", 0xFE, 3201);
        }

        var tokens = new TokenWriter();
        tokens.Done(0xFE, 0, 0);
        return tokens.ToArray();
    }

    /// <summary>An ERROR token of severity 16, then a final DONE (batch) or DONEPROC (RPC) marked as failed.</summary>
    private static byte[] Error(string message, byte doneToken, int number = 50000)
    {
        var tokens = new TokenWriter();
        tokens.WithLength(0xAA, w =>
        {
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.BVarChar("stand-in");
            w.BVarChar(string.Empty);
            w.Write(1);
        });
        tokens.Done(doneToken, 0x02, 0);
        return tokens.ToArray();
    }

    /// <summary>Little-endian token stream, as TDS token data is.</summary>
    private sealed class TokenWriter() : BinaryWriter(new MemoryStream())
    {
        public void BVarChar(string text)
        {
            Write((byte)text.Length);
            Write(Encoding.Unicode.GetBytes(text));
        }

        public void WithLength(byte token, Action<TokenWriter> content)
        {
            var inner = new TokenWriter();
            content(inner);
            var bytes = inner.ToArray();
            Write(token);
            Write((ushort)bytes.Length);
            Write(bytes);
        }

        public void Done(byte token, ushort status, ulong rowCount)
        {
            Write(token);
            Write(status);
            Write((ushort)0);
            Write(rowCount);
        }

        public byte[] ToArray() => ((MemoryStream)OutStream).ToArray();
    }
}
