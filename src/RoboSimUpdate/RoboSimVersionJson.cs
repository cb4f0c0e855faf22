/*
 * Serializable release record: filesUrl locates the patch manifest, and the trimmed version is
 * saved after a successful update.
 */
using System;

namespace RoboSimUpdate
{
    [Serializable]
    public class RoboSimVersionJson
    {
        public string version;
        public string filesUrl;
        public string[] changelogsZh;
        public string[] changelogsEn;

        public RoboSimVersionJson(string version, string filesUrl)
        {
            this.version = version;
            this.filesUrl = filesUrl;
        }
    }
}
