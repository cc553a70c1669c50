/*
 * Downloads one URL into a ".!dl" file under toDir and, on success, renames it to toName,
 * optionally keeping the bytes in memory and checking a whole-file CRC32. StartDownload runs
 * PrepareDownload on a worker, then sends the request. PrepareDownload keeps any leading chunks of
 * an earlier file that match the per-chunk hashes and asks the server only for the rest.
 * ResponseCallback checks the status and length, then ResponseReadCallback reads, writes and
 * re-issues reads until totalSize bytes are on disk. The inherited state, lock(this) and the
 * preparing flag decide which thread may close the writer and when.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using common;

public class DlcHttpDownloader : DlcDownloader
{
    /// <summary>
    /// Milliseconds, used both for getting the response and for each read or write on it.
    /// </summary>
    private const int TIMEOUT = 15000;
    /// <summary>
    /// One 160 KiB buffer is reused by every read; only one read is outstanding at a time, so it is
    /// never shared.
    /// </summary>
    private const int BUFFER_SIZE = 160 * 1024;

    private string url;
    private string toName;
    /// <summary>
    /// Server offset of the wanted bytes; -1 means no offset is added to the Range header.
    /// </summary>
    private long rangeFrom = -1;
    private bool returnContent;
    /// <summary>
    /// Stays true until PrepareDownload has chosen the writer, and makes CloseAtEnd a no-op until
    /// then.
    /// </summary>
    private bool preparing = true;
    private byte[] buffer = new byte[BUFFER_SIZE];
    /// <summary>
    /// Expected CRC32 of the whole file; 0 means no check, and crc stays null.
    /// </summary>
    private uint hash;
    /// <summary>
    /// Per-chunk CRC32 values, one per DlcConfig.kChunkSize bytes; without them a leftover partial
    /// file cannot be resumed.
    /// </summary>
    private uint[] hashes;
    /// <summary>
    /// Length of the verified prefix kept from an earlier attempt; 0 when starting fresh.
    /// </summary>
    private long existChunkSize;

    private HttpWebRequest req;
    private HttpWebResponse resp;
    private IAsyncResult reqHandle;
    private FileStream writer;
    private Crc32Calculator crc;

    public DlcHttpDownloader(string url, string name, string toDir, string toName, long rangeFrom = -1, long expectSize = 0, bool returnContent = false,
        uint hash = 0, uint[] hashes = null)
        : base(name, toDir, expectSize)
    {
        this.url = url;
        this.toName = toName;
        this.returnContent = returnContent;
        this.hash = hash;
        if (hash != 0)
            crc = new Crc32Calculator();
        this.hashes = hashes;

        req = WebRequest.Create(url) as HttpWebRequest;
        req.Method = "GET";
        req.Timeout = TIMEOUT;
        req.ReadWriteTimeout = TIMEOUT;
        // This callback is process-wide on ServicePointManager, so it affects every HTTPS request
        // in the process, accepting only certificates with no policy errors.
        ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        };

        this.rangeFrom = rangeFrom;
    }

    protected override void StartDownload()
    {
        // Runs PrepareDownload off the caller's thread, then call sends the request, but only if
        // the download was not stopped or finished meanwhile.
        System.Threading.WaitCallback waitCallback = delegate(object o)
        {
            PrepareDownload();
        };
        System.Threading.WaitCallback call = delegate(object o)
        {
            if (state == State.Downloading)
                reqHandle = req.BeginGetResponse(new AsyncCallback(ResponseCallback), null);
        };
        common.CommonApplication.PerformTaskAsync(waitCallback, null, call);
    }
    private void PrepareDownload()
    {
        string path = toDir + "/" + toName + ".!dl";
        FileStream file = null;
        try
        {
            if (File.Exists(path))
            {
                // A leftover file is dropped if there are no chunk hashes to verify it or it is
                // longer than the expected size.
                if (hashes == null || new FileInfo(path).Length > totalSize)
                {
                    File.Delete(path);
                }
                else
                {
                    file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    byte[] b = new byte[DlcConfig.kChunkSize];

                    // Ceiling division: a totalSize of two chunks plus one byte gives 3 chunks.
                    uint chunkCount = (uint)(totalSize / DlcConfig.kChunkSize + (totalSize % DlcConfig.kChunkSize == 0 ? 0 : 1));
                    for (uint i = 0; i < chunkCount; i++)
                    {
                        int n = file.Read(b, 0, b.Length);

                        Crc32Calculator checkCrc = new Crc32Calculator();
                        uint crc32Value = checkCrc.CalculateBytesCrc(b, 0, n);
                        if (crc32Value != hashes[i])
                        {
                            // Rewinds to the start of the first bad chunk, so everything from
                            // there on is downloaded again.
                            file.Seek(-n, SeekOrigin.Current);
                            break;
                        }
                        else
                        {
                            // Feeds verified bytes into the whole-file CRC so its running value
                            // already covers the kept prefix.
                            crc.CalculateBytesCrc(b, 0, n);
                        }
                    }

                    // If every chunk matched, the position equals totalSize and existChunkSize
                    // stays 0; the lock block below then marks the download a success at once.
                    if (file.Position != totalSize)
                        existChunkSize = file.Position;
                }
            }
            if (!Directory.Exists(toDir))
                Directory.CreateDirectory(toDir);
            // Reached when no file existed or it was just deleted; an opened leftover file still
            // exists, so it is not recreated.
            if (!File.Exists(path))
                file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch
        {
            // Any disk failure leaves file null, which becomes DiskError below.
            if (file != null)
                file.Close();
            file = null;
        }
        if (rangeFrom >= 0 || existChunkSize > 0)
        {
            long nowChunkPoint = 0;
            if (rangeFrom >= 0)
                nowChunkPoint += rangeFrom;
            if (existChunkSize > 0)
                nowChunkPoint += existChunkSize;
            // Start skips both the offset and the kept prefix; with rangeFrom 1000, existChunkSize
            // 400 and totalSize 5000 the range is 1400 to 5999.
            req.AddRange((int)(nowChunkPoint), (int)(rangeFrom + totalSize - 1));
        }

        // CloseAtEnd returns early while preparing is set, so the writer cannot be closed before
        // this method has decided which file to use. A download stopped meanwhile keeps its result.
        lock (this)
        {
            if (file != null)
            {
                writer = file;
                if (totalSize > 0 && file.Position == totalSize && state == State.Downloading)
                {
                    SetState(State.Success);
                }
            }
            else if (state == State.Downloading)
            {
                SetState(State.DiskError);
            }

            preparing = false;
        }
        
        // Covers a download that already succeeded here, failed, or was stopped while preparing,
        // because CloseAtEnd returned early during that time.
        if (state != State.Downloading)
            CloseAtEnd();
    }


    /// <summary>
    /// Closes the writer once, recording the final position; on Success the temp file replaces any
    /// existing file of the final name, and a disk error on the way turns the state into DiskError.
    /// </summary>
    private void CloseAtEnd()
    {
        lock (this)
        {
            if (preparing)
                return;
            if (writer != null)
            {
                try
                {
                    this.position = writer.Position;

                    writer.Flush();
                    writer.Close();

                    if (state == State.Success)
                    {
                        string p = toDir + "/" + toName;

                        if (File.Exists(p))
                            File.Delete(p);
                        File.Move(p + ".!dl", p);
                    }
                }
                catch (Exception)
                {
                    SetState(State.DiskError);
                }
                writer = null;
            }
        }
    }

    protected override void Downloading()
    {

    }

    /// <summary>
    /// Closes the writer first, then the response, ignoring errors from the response.
    /// </summary>
    protected override void EndDownload()
    {
        CloseAtEnd();

        try
        {
            if (resp != null)
            {
                resp.Close();
                resp = null;
            }
        }
        catch
        {
        }
    }

    private void ResponseCallback(IAsyncResult reqHandle)
    {
        try
        {
            // Even when stopped, EndGetResponse is still called and the response closed so the
            // connection is released.
            if (state != State.Downloading)
            {
                try
                {
                    resp = req.EndGetResponse(reqHandle) as HttpWebResponse;
                    resp.Close();
                }
                catch
                {
                }
                return;
            }
            resp = req.EndGetResponse(reqHandle) as HttpWebResponse;

            // A known size must equal the bytes still to come plus the kept prefix; an unknown
            // size (0) is taken from the response.
            if (totalSize != 0)
            {
                if (resp.ContentLength + existChunkSize != totalSize)
                {
                    SetState(State.NetError);
                    return;
                }
            }
            else
            {
                totalSize = resp.ContentLength;
            }

            // Both a full (200) and a ranged (206) reply are accepted, as long as the length still
            // adds up.
            if ((resp.StatusCode == HttpStatusCode.OK || resp.StatusCode == HttpStatusCode.PartialContent) &&
                (resp.ContentLength + existChunkSize == totalSize) && state == State.Downloading)
            {
                if (returnContent)
                    content = new byte[totalSize];
                Stream stream = resp.GetResponseStream();
                stream.BeginRead(buffer, 0, buffer.Length, ResponseReadCallback, stream);
                return;
            }

            SetState(State.NetError);
        }
        catch (Exception)
        {
            SetState(State.NetError);
        }
    }
    
    private void ResponseReadCallback(IAsyncResult readHandle)
    {
        // The stream travels as the async state, so each callback can end its read and start the
        // next.
        Stream stream = readHandle.AsyncState as Stream;

        if (state != State.Downloading)
        {
            try
            {
                stream.EndRead(readHandle);
                stream.Close();
            }
            catch
            {
            }
            return;
        }
        int receive = 0;
        try
        {
            receive = stream.EndRead(readHandle);
            if (receive > 0)
            {
                if (returnContent)
                {
                    // The bytes go into content at the offset they will have in the file, which is
                    // the writer position before this write.
                    Array.Copy(buffer, 0, content, writer.Position, receive);
                }

                if (crc != null)
                {
                    crc.CalculateBytesCrc(buffer, 0, receive);
                }
            }
            else
            {
                SetState(State.NetError);
                return; //尚未下载完成，但网络读操作结束！
            }
        }
        catch (Exception)
        {
            SetState(State.NetError);
            return;
        }

        try
        {
            lock (this)
            {
                // State is checked again under CloseAtEnd's lock because EndDownload may have closed
                // the writer after the read finished.
                if (state != State.Downloading)
                {
                    return;
                }
                writer.Write(buffer, 0, receive);
                this.position = writer.Position;
                // Reaching totalSize ends the loop: a CRC mismatch is a NetError, otherwise
                // Success; renaming is left to CloseAtEnd.
                if (totalSize == writer.Position)
                {
                    if (crc != null && crc.Crc != hash)
                    {
                        SetState(State.NetError);
                        try
                        {
                            if (stream != null)
                                stream.Close();
                        }
                        catch { }
                        return;
                    }
                    SetState(State.Success);
                    try
                    {
                        if (stream != null)
                            stream.Close();
                    }
                    catch
                    {
                    }
                    return;
                }
                else if (totalSize < writer.Position)
                {
                    SetState(State.NetError);
                    try
                    {
                        if (stream != null)
                            stream.Close();
                    }
                    catch
                    {
                    }
                    return;
                }
            }
        }
        catch (Exception)
        {
            // Exceptions here come from writing to disk, so they count as DiskError rather than a
            // network error.
            SetState(State.DiskError);
            try
            {
                if (stream != null)
                    stream.Close();
            }
            catch
            {
            }
            return;
        }
        // The state may have changed after the lock was released; the stream is closed instead of
        // reading again.
        if (state != State.Downloading)
        {
            try
            {
                if (stream != null)
                    stream.Close();
            }
            catch
            {
            }
            return;
        }

        try
        {
            // Reuses the same buffer and callback, so the reads form a chain that ends at
            // completion, an error or a stop.
            stream.BeginRead(buffer, 0, buffer.Length, ResponseReadCallback, stream);
        }
        catch { SetState(State.NetError); }
    }
}
