using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace IsoDungeons.Launcher;

/// <summary>Every request to a launcher server, including the password prompt that can follow any of them: a <c>401</c> answer on a private server is the launcher's cue to try the next known password, or to ask. A password the server said yes to gets saved. The edition says which is which: an edition's folder is public and asks nothing, ever.</summary>
internal sealed class Server : IDisposable
{
    public static readonly TimeSpan JsonTimeout = TimeSpan.FromSeconds(15);
    /// <summary>Cut off the stream's reads — it has no timeout of its own — once nothing has come for this long, so a dropped connection ends in a retry on a fresh one.</summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient http;
    private readonly Settings settings;
    private readonly string settingsPath;
    /// <summary>
    /// Tried in order: environment, built-in, then saved. Empty and repeated ones are dropped.
    /// </summary>
    private readonly Queue<string> known;
    private string? password;
    private bool asked;

    private static bool Public => Program.Edition is not null;

    public Server(Settings settings, string settingsPath)
    {
        this.settings = settings;
        this.settingsPath = settingsPath;
        // No whole-request timeout, since it would cut off large downloads. JSON requests get
        // their own token instead, and downloads get a stall timeout.
        http = new()
        {
            BaseAddress = new(settings.Server.TrimEnd('/') + "/" + Program.ServerFolder),
            Timeout = Timeout.InfiniteTimeSpan,
        };
        http.DefaultRequestHeaders.UserAgent.Add(new("IsoDungeonsLauncher", Program.Version));
        // Community editions don't ask for a password; the explicit 401 test below still catches every server that says otherwise.
        known = new(new[] { Environment.GetEnvironmentVariable("ISODUNGEONS_PASSWORD"), Program.BuiltInPassword, settings.Password }
            .Where(p => !string.IsNullOrEmpty(p)).Distinct()!);
    }

    public void Dispose() => http.Dispose();

    /// <summary>A JSON answer, trying the known passwords and then asking for one for as long as the server answers <c>401</c>. <c>JsonTimeout</c> bounds each request, so a server that stops answering doesn't hold the launch up.</summary>
    public async Task<T?> GetJson<T>(string path, JsonTypeInfo<T> type)
    {
        int refused = 0;
        while (true)
        {
            // A refused password was cleared to null. The next known one is tried, and the user is
            // asked only once none are left.
            if (!Public && password is null && !known.TryDequeue(out password))
                AskPassword();
            using CancellationTokenSource timeout = new(JsonTimeout);
            using HttpRequestMessage request = Request(path);
            using HttpResponseMessage response = await http.SendAsync(request, timeout.Token);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && Public)
                throw new LauncherException($"The server asks for a password for /{Program.ServerFolder}, which should be public.");
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Only typed passwords count toward the limit. Known ones that fail just move the
                // queue on, so the third typed refusal stops.
                if (asked && ++refused == 3)
                    throw new LauncherException("The server turned the password down three times.");
                if (asked)
                    Console.WriteLine("The server didn't take that password.");
                password = null;
                continue;
            }
            response.EnsureSuccessStatusCode();
            T value = await response.Content.ReadFromJsonAsync(type, timeout.Token) ?? throw new LauncherException(path + " on the server is empty.");
            // Only a password the user typed is saved, and only once the server accepted it.
            if (asked && settings.Password != password)
            {
                settings.Password = password;
                settings.Save(settingsPath);
            }
            return value;
        }
    }

    /// <summary>Downloads a file to <c>target</c> through a <c>.part</c> file, resuming with a range request where the partial file ends; the file's checksum is the end-to-end test. A failed transfer is retried with a growing pause for as long as the tries keep making headway.</summary>
    public async Task Download(string path, long size, string sha256, string target, Progress progress, CancellationToken cancel)
    {
        // A file that's already there counts as downloaded.
        if (File.Exists(target))
        {
            progress.Add(size);
            return;
        }
        string part = target + ".part";
        // Bytes this call counted for this file, and how many retries have made no headway.
        long counted = 0;
        int failures = 0;

        void Account(long bytes)
        {
            counted += bytes;
            progress.Add(bytes);
        }

        while (true)
        {
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A partial file longer than the expected size cannot belong to this file, so the
            // download starts over.
            if (have > size)
            {
                File.Delete(part);
                have = 0;
            }
            // Brings the count in line with the bytes on disk. A part of 4 MB left by an earlier
            // run adds 4 MB here.
            Account(have - counted);
            try
            {
                if (have < size)
                {
                    using HttpRequestMessage request = Request(path);
                    if (have > 0)
                        request.Headers.Range = new(have, null);
                    using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
                    response.EnsureSuccessStatusCode();
                    // 206 means from where our copy ends; a 200 sends the file again, from zero.
                    bool append = have > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                    // The partial copy is about to be overwritten, so its bytes are taken back.
                    if (!append)
                        Account(-have);
                    await using Stream body = await response.Content.ReadAsStreamAsync(cancel);
                    await using (FileStream file = new(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.Asynchronous))
                    {
                        byte[] buffer = new byte[1 << 20];
                        using CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                        while (true)
                        {
                            // The timer restarts before every read, so only a 60-second gap with
                            // no data cancels.
                            stall.CancelAfter(StallTimeout);
                            int read = await body.ReadAsync(buffer, stall.Token);
                            if (read == 0)
                                break;
                            await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                            Account(read);
                        }
                    }
                }
                // A complete part left by an earlier run skips the request and is only hashed.
                if (await Hashing.File(part, cancel) != sha256)
                {
                    File.Delete(part);
                    // Takes back everything counted, because the retry begins from an empty file.
                    Account(-counted);
                    throw new IOException("The download doesn't match its checksum.");
                }
                File.Move(part, target, true);
                return;
            }
            catch (Exception e) when (!cancel.IsCancellationRequested && Retried(e))
            {
                // Headway means this try got past what was on disk when it began. Headway resets
                // failures to 0; otherwise the count rises and the fifth try in a row without
                // headway gives up.
                failures = counted > have ? 0 : failures + 1;
                if (failures == MaxFailures)
                    throw new IOException($"Could not download {path}: {e.Message}", e);
                progress.Note($"{path}: {e.Message} Trying again.");
                // The pause doubles with each try that made no headway: 2, 4, 8, then 16 seconds,
                // about 30 in all. After headway it is 1 second.
                await Task.Delay(TimeSpan.FromSeconds(1L << failures), cancel);
            }
        }
    }

    /// <summary>Five tries in a row with no headway, about half a minute of backing off in all.</summary>
    private const int MaxFailures = 5;

    /// <summary>Failures worth another try: the connection's own errors, a stalled read and a server error; a client error won't go away by asking again.</summary>
    private static bool Retried(Exception e) => e switch
    {
        HttpRequestException { StatusCode: { } code } => (int)code >= 500,
        HttpRequestException or IOException or OperationCanceledException => true,
        _ => false,
    };

    /// <summary>No answer at all: no connection, or <c>JsonTimeout</c> ran out. The start that needs no server must still happen then.</summary>
    public static bool Unreachable(Exception e) => e is HttpRequestException { StatusCode: null } or OperationCanceledException;

    private HttpRequestMessage Request(string path)
    {
        // Each part is escaped on its own: an unescaped # would cut the URL off there.
        string escaped = string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
        HttpRequestMessage request = new(HttpMethod.Get, escaped);
        if (!Public)
            request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.User + ":" + password)));
        return request;
    }

    /// <summary>Reads the password with the console's echo off, with backspace.</summary>
    private void AskPassword()
    {
        // With input redirected there is no keyboard to type on.
        if (Console.IsInputRedirected)
            throw new LauncherException("The launcher needs the play-test password: run it in a terminal once, or set ISODUNGEONS_PASSWORD.");
        Console.Write($"Password for {settings.User} on {http.BaseAddress!.Host}: ");
        StringBuilder typed = new();
        while (true)
        {
            ConsoleKeyInfo key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter)
                break;
            if (key.Key == ConsoleKey.Backspace)
            {
                if (typed.Length > 0)
                    typed.Length--;
            }
            else if (!char.IsControl(key.KeyChar))
                typed.Append(key.KeyChar);
        }
        Console.WriteLine();
        password = typed.ToString();
        asked = true;
    }
}
