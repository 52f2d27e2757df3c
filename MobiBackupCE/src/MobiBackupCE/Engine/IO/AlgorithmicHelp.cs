/*
 * XORs every byte of a buffer in place with one key byte, so a second call with the same key
 * restores it.
 */
namespace MobiBackupCE.Engine.IO
{
    public static class AlgorithmicHelp
    {
        public static void XOREnDecode(byte[] pBuffer, byte pKey)
        {
            if (pKey == 0) return;

            byte x;
            for (int i = 0; i < pBuffer.Length; i++)
            {
                x = pBuffer[i];
                x = (byte)(x ^ pKey);
                pBuffer[i] = x;
            }
        }
    }
}
