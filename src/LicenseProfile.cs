/// <summary>
/// Holds the server id and RSA public key XML that Run passes to Licensing.Verify, with the
/// executable's hash, to check server.license.
/// </summary>
public static class LicenseProfile {
  public const string ServerId = "mu-brasaren";
  public const string PublicKey = "<RSAKeyValue><Modulus>ttCzYgzh16bg6Qb/MsmeZ2Scdmgg3qIZwRLfru5boIX5HkdjB6u7TzBUJt2WIupa4IBWiegDk/rs9UiQpwb2QBtlhcV03Y7B2KbiTgbjU7DeIqIfF2LHF02m6yNQqQdMYnoM7OrTm7Nn+Po6TTNhkIXnKcdHYvmMy8d+DPMx/OhDehrfIbfEgJuKEiHUw2doeDaB90o5OKUl1+VEvZLZ9kdH5BpbrgQQ5bWgS86sfK4YWMVb2uuXonKC27UARtYZDV77hmUJa2lJ7p6P0LLnFfuACzlVfzT0AZbVPT/QWJPB9ym5T9LQVwbdpyxALidRlmeSzswUAqRp2xtkvyVXIQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
