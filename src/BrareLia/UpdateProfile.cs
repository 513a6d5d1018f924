/*
 * Holds the update source base address and the RSA public key XML that Core.Verify imports to
 * check the manifest envelope's signature.
 */
namespace BrareLia { public static class UpdateProfile {
  public const string BaseUrl = "https://downloads.example/updates/";
  /// <summary>
  /// Must pair with the private key given to Core.Sign; a manifest signed with any other key fails
  /// Verify.
  /// </summary>
  public const string PublicKey = "<RSAKeyValue><Modulus>pFZC0Crr5R4mlUy9xWryoUaJyi51nvxvhB5ki83TRCvZCocRxa1cU4/Dp+zWM6cm0EALzwWpQztfirmu8hNGC1GMBj9TwYUJ3eF5f9GeoGm6Noz6ug0Za89acIMjBeiHGWtiZciNoGmQCbSSEo4gsG6/6AuCwIj7I4vHZD/ZNLzhkZPpkFPTslEL3IemVyeKYWuLFMOjPKigBUc3xMitSNVL4OBIIdj6QuKjvJCaprl8p3Klfb5W/NR/aJn++Ky+httnCpXnIju1S+X/8YNIScl/Cw/bCDqbm6ZTKV3zPpjHWSBW1Vxv611SASMieQEdWyojOYKDp+ZOdKcrHgDzyaXj8vhAyTBzH80yFtK+vSGGYBGUXusn5UJQqFCNkzDtnQZTeEkn2KQsQz4iIQ8L1xbmQ3/XCsKP4y5XIqjiUw53FvuPVA0xAJMGNQPkzCfXA4zh5p59xRBa3yCtTIGiHNQR5QeUt9HQsjuijcK/L+evH4+Uc8uHFzVmWtgOZial</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
} }
