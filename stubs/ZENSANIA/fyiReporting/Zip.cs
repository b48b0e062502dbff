// Stand-in for fyiReporting.RDL (the report engine), written from RdlSilverRender's calls:
// the zip writer, over System.IO.Compression.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace fyiReporting.RDL
{
    /// <summary>
    /// Zip set-up; System.IO.Compression needs none.
    /// </summary>
    public static class ZipWrap
    {
        public static void Init()
        {
        }
    }

    /// <summary>
    /// A named entry of a zip archive.
    /// </summary>
    public class ZipEntry
    {
        public ZipEntry(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// Writes a zip archive into a stream, one entry after the other; the stream stays open.
    /// </summary>
    public class ZipOutputStream
    {
        private ZipArchive m_archive;
        private Stream m_entry;

        public ZipOutputStream(Stream stream)
        {
            m_archive = new ZipArchive(stream, ZipArchiveMode.Create, true);
        }

        public void PutNextEntry(ZipEntry entry)
        {
            CloseEntry();
            m_entry = m_archive.CreateEntry(entry.Name).Open();
        }

        /// <summary>
        /// Writes text, UTF-8 encoded, to the current entry.
        /// </summary>
        public void Write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            m_entry.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Completes the archive; further calls do nothing.
        /// </summary>
        public void Finish()
        {
            CloseEntry();
            if (m_archive != null)
                m_archive.Dispose();
            m_archive = null;
        }

        private void CloseEntry()
        {
            if (m_entry != null)
                m_entry.Dispose();
            m_entry = null;
        }
    }
}
