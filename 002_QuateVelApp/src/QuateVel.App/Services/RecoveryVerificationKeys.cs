/*
 * Holds the failure reasons for checking a recovery response, plus an RSA public key in XML form.
 */
using System.Security.Cryptography;

namespace QuateVel.App.Services;

/// <summary>
/// None is the zero value, so a default or uninitialised field of this type reads as None.
/// </summary>
public enum RecoveryResponseFailureKind
{
    None,
    DecodeFailed,
    JsonInvalid,
    MissingField,
    SignatureInvalid,
    MachineMismatch,
    LicenseMismatch,
    RequestHashMismatch,
    NonceMismatch,
    Expired,
    AlreadyUsed,
    AdminCountInvalid
}

public static class RecoveryVerificationKeys
{
    /// <summary>
    /// It holds only public parameters, modulus and exponent in base64, so it can verify signatures
    /// but not create them.
    /// </summary>
    public const string PublicKeyXml = @"<RSAKeyValue><Modulus>v8W46EC++tr8Ot9XvwRKx/6yjOur4U44zgWAes1N1732KYiK+4QUeNpFpk7guqGFbBjnhZnP6AgBJLL3WyaDnMGEf9HWteyv7ymNgCPSbshTJtFP9FBqLgyFWH6SwWJIf3cNqZgy5kxS8Ik/BKI3QFXEbARgjVp+WrmKE4s5tr7iX73aHf6JNrwMAKowrtkhFqdmPGHh6xbXgoTHfND4fpzBeUsf8Fqd5mQ4U3nI1MUrtCrReWEUkoKTZ98OEbzKqmpywBTMbSmjkqQMf/COYSOj6menN9uGYRhpASXXk4l4NmOwaQXgjki+mrjZL2tgE9Tktso6BKDQXvRWmYir3Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
