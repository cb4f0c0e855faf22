/*
 * These are the patch manifest shapes filled by JsonUtility. The manifest has a download host and
 * patch entries. Each entry holds a relative path, the MD5 of the final file (md51), the MD5 of
 * the compressed download (md52) and a size that is summed for progress.
 */
using System;

namespace RoboSimUpdate
{
    [Serializable]
    public class RoboSimUpdateJson
    {
        public string host;
        public UpdatePatch[] patchs;

        public RoboSimUpdateJson(string host, UpdatePatch[] patchs)
        {
            this.host = host;
            this.patchs = patchs;
        }
    }

    [Serializable]
    public class UpdatePatch
    {
        public string path;
        public string md51;
        public string md52;
        public long size;

        public UpdatePatch(string path, string md51, string md52, long size)
        {
            this.path = path;
            this.md51 = md51;
            this.md52 = md52;
            this.size = size;
        }
    }
}
