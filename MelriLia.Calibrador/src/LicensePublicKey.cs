/*
 * Holds an RSA public key as an XML key string with only a modulus and an exponent, so it carries
 * no private key parameters.
 */
namespace MelriLia.Optotipo
{
    internal static class LicensePublicKey
    {
        public const string Value = "<RSAKeyValue><Modulus>myXjj45wF0gRm7Of5SxvTVCIZ3ckVXGNSjhyb1yt2a9l9Ookd5VTEk+LCA3qxdPBjXB2X+nMy6H+EU1PqJFmraObrKuzWiJxlSapR4nKRQPYxdOzIQxPgok8svuB8QnbNjCjVo+/pGbLVZ3x0iDu4sJsx+31YkaBZAX0xNyz+xe8BwE5CsE9NI1FNM8pMvAwdGdueHixOiyj3Z4v1hPBfnbUVg7ZtxfKOSvLb+np/hdNOsTOtTay7MLPtpmw16c6LIP0UwpzBmZK2w1XDNo0kEdfj116kdiRe1eSegx2/vaLE1BBX9/xr7zNCf5lHTBqHkBL8z4ArQS90qQhxoWfAQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
