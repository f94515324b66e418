/*
 * Serializable shape of a tracking response body: a message plus the raw impression data.
 */
using System;
using UnityEngine;

namespace Beldenix
{
    [Serializable]
    public class ImpressionResponse
    {
        public string message;
        public BeldenixRawImpressionData data;
    }
}
