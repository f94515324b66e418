/*
 * Serializable record of SDK settings: feature flags, a general limit on active ad contents plus
 * several variants with suffixed names, content pool options, a consent flag, and country and IP
 * values.
 */
using System;
using UnityEngine;

namespace Beldenix
{
    [Serializable]
    public class SdkSettings
    {
        public bool mraid;
        public string adSign;
        public string bridgeAddon;
        public bool webviewAllowMedia;
        public bool forbidInsecureHttp;
        /// <summary>
        /// General limit; each suffixed field below is a separate value that serialization matches
        /// by its full field name.
        /// </summary>
        public int maxActiveAdContents;
        public int maxActiveAdContents_ckbqmhu0a000001jr82qeei3p;
        public int maxActiveAdContents_ckbqmjwo5000101jrg1y2a3hf;
        public int maxActiveAdContents_ckbqmk7h6000201jr92i1ctos;
        public int maxActiveAdContents_ckbqmku3l000301jr73tu1vt0;
        public int maxActiveAdContents_ckbqml4d0000501jr6dwz5jd2;
        public int maxActiveAdContents_ckbqmlcmy000601jr9h1rgjdq;
        public int maxActiveAdContents_ckbqmljmx000701jrbmild9ld;
        public int maxActiveAdContents_ckbqmlskk000801jr03hv3bfq;
        public int maxActiveAdContents_ckbqmm09f000901jrhudc8dij;
        public int maxActiveAdContents_cl627m8r2000009li6x793ht7;
        public int maxActiveAdContents_cl627mgs6000109li0o630gm6;
        /// <summary>
        /// Pool setting stored as a string, with its TTL as an integer next to it.
        /// </summary>
        public string adContentPool;
        public int poolUnusedContentTtl;
        public bool defaultVideoTextureFormat;
        public bool disableSizeMismatchWebTextureReCreate;
        /// <summary>
        /// Consent and location values travel together with the display settings in this record.
        /// </summary>
        public bool gdprApplies;
        public string country;
        public string ip;
    }
}
