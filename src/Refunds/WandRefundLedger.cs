/*
 * Claims a refund per player by creating a receipt file that can exist only once, keeps that file
 * open, and appends status lines when delivery ends. Reserve returns the outcome together with the
 * open receipt. The caller finishes the receipt with Complete or Failed and then disposes it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace UniversalWand.Refunds;

/// <summary>Keeps a durable per-player claim file so the old-recipe refund happens at most once.</summary>
internal sealed class WandRefundLedger : IRefundLedger
{
    private readonly string _directory;

    internal WandRefundLedger(string directory)
    {
        _directory = directory;
    }

    public RefundReservation Reserve(long playerId, out IRefundReceipt receipt)
    {
        receipt = null;
        if (playerId == 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(playerId));
        }

        Directory.CreateDirectory(_directory);
        string path = Path.Combine(_directory, "old-recipe-v1-" + playerId.ToString(CultureInfo.InvariantCulture) + ".receipt");
        FileStream stream;
        try
        {
            // CreateNew fails when the file already exists, which makes creating the file the
            // claim itself. FileShare.None blocks other opens while the receipt is held.
            stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch (IOException)
        {
            // An IOException with the file present means an earlier claim; any other IOException
            // propagates.
            if (File.Exists(path))
            {
                return RefundReservation.AlreadyClaimed;
            }

            throw;
        }

        try
        {
            WriteDurable(
                stream,
                "UniversalWand old recipe refund v1\nplayer=" + playerId.ToString(CultureInfo.InvariantCulture) +
                "\nstatus=claimed\nmaterials=YggdrasilWood:20,Eitr:30,BlackCore:5,GemstoneRed:2\n");
            receipt = new Receipt(stream);
            return RefundReservation.Reserved;
        }
        catch
        {
            // A failed first write closes the stream and rethrows. The created file stays, so a
            // later Reserve sees it as claimed.
            try
            {
                stream.Dispose();
            }
            catch
            {
            }

            throw;
        }
    }

    private static void WriteDurable(FileStream stream, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        // Flush(true) asks the operating system to write through to disk, so the claim survives a
        // crash right after it.
        stream.Flush(true);
    }

    private sealed class Receipt : IRefundReceipt, IDisposable
    {
        private readonly FileStream _stream;

        internal Receipt(FileStream stream)
        {
            _stream = stream;
        }

        public void Complete(int added, int dropped)
        {
            Record("complete", added, dropped);
        }

        public void Failed(int added, int dropped)
        {
            // Failure is recorded as final; the file already exists, so Reserve will not grant the
            // claim again.
            Record("stopped-no-retry", added, dropped);
        }

        private void Record(string status, int added, int dropped)
        {
            WriteDurable(
                _stream,
                "status=" + status +
                "\nconfirmed-inventory=" + added.ToString(CultureInfo.InvariantCulture) +
                "\nconfirmed-ground=" + dropped.ToString(CultureInfo.InvariantCulture) + "\n");
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
