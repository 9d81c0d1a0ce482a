namespace QubeQraft.Character.Security;

/// <summary>Podpis kanonicznych bajtów postaci (CharacterCanonical); Scheme zapisuje się przy podpisie.</summary>
public interface ICharacterCrypto
{
    string Scheme { get; }

    byte[] Sign(byte[] data);

    bool Verify(byte[] data, byte[] signature);
}
