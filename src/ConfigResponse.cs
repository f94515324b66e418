/*
 * Serializable shapes for a configuration reply, holding a log index, error code, session and an
 * array of typed key/value entries.
 */
using System;

namespace Beldenix
{
  [Serializable]
  internal struct ConfigResponse
  {
    public int logIndex;
    public int error;
    public string session;
    public ConfigEntry[] config;
  }
  [Serializable]
  internal struct ConfigEntry
  {
    public string key;
    public string value;
    public string type;
  }
}
