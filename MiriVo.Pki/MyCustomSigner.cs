/*
 * Supplies a BouncyCastle ISigner that returns a signature computed beforehand: input passed to
 * Update or BlockUpdate is discarded, GenerateSignature returns the stored bytes, and
 * VerifySignature returns true.
 */
using Org.BouncyCastle.Crypto;

namespace MiriVo.Pki
{
    internal class MyCustomSigner : ISigner
    {
        private readonly byte[] _signature;

        public MyCustomSigner(byte[] signature)
        {
            _signature = signature;
        }

        public string AlgorithmName => "ExternalRSA";

        public void Init(bool forSigning, ICipherParameters parameters) { }
        public void Update(byte input) { }
        public void BlockUpdate(byte[] input, int inOff, int length) { }
        public void BlockUpdate(ReadOnlySpan<byte> input) { }
        public int GetMaxSignatureSize() => _signature.Length;
        public byte[] GenerateSignature() => _signature;
        public bool VerifySignature(byte[] signature) => true;
        public void Reset() { }
    }
}
