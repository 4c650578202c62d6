/*
 * Declares ChangePinTokenType and CNGUnsafe, the P/Invoke entry points into styxext.dll. Each
 * import returns a uint status; EPassLoginStrategy treats 0 as success and anything else as
 * failure. Most token-scoped calls take the same key: a token type ID, the serial as a byte array,
 * and its byte count. Outputs travel either through caller-allocated byte arrays, with a capacity
 * argument and a ref length, or through ref uint values the native side updates. bIsLocalMachine
 * is passed as an int flag.
 */
using System.Runtime.InteropServices;
using System.Security;


namespace Styx.Token.UserManager
{
    /// <summary>
    /// Типы токенов для ChangePin операций
    /// </summary>
    public enum ChangePinTokenType
    {
        /// <summary>
        /// As the first member, None has the value 0 and is the default of an uninitialised field.
        /// </summary>
        None,
        /// <summary>
        /// The numeric values differ from TokenType: here BST is 2, while TokenType.BST is 1.
        /// Casting one enum to the other therefore does not map the names.
        /// </summary>
        ePass,  // PKCS#11, использует SlotDataNode
        BST,
        Ixleren,
        CBS
    }

    #region CNG direct access
    /// <summary>
    /// SuppressUnmanagedCodeSecurity removes the runtime's unmanaged-code permission stack walk on
    /// each call; together with SecurityCritical, it marks every member as security-critical code.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Security.SecurityCritical(SecurityCriticalScope.Everything)]
    internal static class CNGUnsafe
    {
        /// <summary>
        /// Only the key and the local-machine flag go in, and only the status comes back.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint Styx_EjectToken(
          [In] uint dwTokenTypeID,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenSerial,
          [In] uint cbTokenSerial,
          [In] int bIsLocalMachine);

        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint Styx_SetAFRL(
          [In] uint dwTokenTypeID,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenSerial,
          [In] uint cbTokenSerial,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbAFRL,
          [In] uint cbAFRL,
          [In] int pid);

        /// <summary>
        /// Alongside the input key buffer, it takes an output buffer pbEncoded whose length travels
        /// by ref in cbEncoded.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint Styx_SetECKV(
          [In] uint dwTokenTypeID,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenSerial,
          [In] uint cbTokenSerial,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbECK,
          [In] uint cbECK,
          [In] int pid,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbEncoded,
          [In, Out] ref uint cbEncoded,
          [In] int bIsLocalMachine);

        /// <summary>
        /// pbEncoded is passed without its own length argument.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint Styx_SetECRV(
          [In] uint dwTokenTypeID,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenSerial,
          [In] uint cbTokenSerial,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbECR,
          [In] uint cbECR,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbEncoded,
          [In] int bIsLocalMachine);

        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint Styx_SetLCKW(
          [In] uint dwTokenTypeID,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenSerial,
          [In] uint cbTokenSerial,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbLCKW,
          [In] uint cbLCKW,
          [In] int bIsLocalMachine);

        /// <summary>
        /// Writes into pbStyxPfx, whose capacity is cbStyxPfx; dwResult is passed by ref, so the
        /// native side can update it.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_CerPairToStyxPfx(
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbCertBin,
          [In] uint cbCertBin,
          [In, MarshalAs(UnmanagedType.LPWStr)] string pwszContainerName,
          [In, MarshalAs(UnmanagedType.LPWStr)] string pwszProvName,
          [In] uint dwProvType,
          [In] uint dwKeySpec,
          [In] int bIsLocalMachine,
          [In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbStyxPfx,
          [In] uint cbStyxPfx,
          [In, Out] ref uint dwResult);

        /// <summary>
        /// Returns only a status; EPassLoginStrategy reads any non-zero value as "no stored PIN"
        /// for this type ID and serial.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_ChkPIN(
          [In] uint dwTokenTypeID,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenSerial,
          [In] uint cbTokenSerial);

        /// <summary>
        /// The caller supplies pbPIN with its capacity in cbPIN, and dwPIN receives the byte count
        /// used. EPassLoginStrategy passes a 31-byte buffer with dwPIN starting at 0, and decodes
        /// only dwPIN bytes.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_DecPIN(
          [In] uint dwTokenTypeID,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenSerial,
          [In] uint cbTokenSerial,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbPIN,
          [In] uint cbPIN,
          [In, Out] ref uint dwPIN);

        /// <summary>
        /// Uses the same type-ID and serial key as SxU_ChkPIN and SxU_DecPIN.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_DelPIN(
          [In] uint dwTokenTypeID,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenSerial,
          [In] uint cbTokenSerial);

        /// <summary>
        /// Takes no token key, only the local-machine flag.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_EjectAllTokens([In] int bIsLocalMachine);

        /// <summary>
        /// Takes the same key shape as SxU_DecPIN, but pbPIN is input here, with its exact length
        /// in cbPIN.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_EncPIN(
          [In] uint dwTokenTypeID,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenSerial,
          [In] uint cbTokenSerial,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbPIN,
          [In] uint cbPIN);

        /// <summary>
        /// Because the buffer is a byte array, CharSet.Unicode does not convert it; the caller must
        /// decode the bytes, with the length passed in and out through dwLength.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_GetCerDispName(
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbCertBin,
          [In] uint cbCertBin,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbSimpleDisplayName,
          [In, Out] ref uint dwLength);

        /// <summary>
        /// A single length, cbMemBuf, is passed for both the input array and the output array
        /// pbTokenEncMem.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_MemBufToTokenEncMem(
          [In] uint dwTokenTypeID,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenSerial,
          [In] uint cbTokenSerial,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbMemBuf,
          [In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenEncMem,
          [In] uint cbMemBuf,
          [In] int bIsLocalMachine);

        /// <summary>
        /// Same parameters as SxU_CerPairToStyxPfx, with a password string added in front.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_CerPairToPfx(
          [In, MarshalAs(UnmanagedType.LPWStr)] string pwszPass,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbCertBin,
          [In] uint cbCertBin,
          [In, MarshalAs(UnmanagedType.LPWStr)] string pwszContainerName,
          [In, MarshalAs(UnmanagedType.LPWStr)] string pwszProvName,
          [In] uint dwProvType,
          [In] uint dwKeySpec,
          [In] int bIsLocalMachine,
          [In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbStyxPfx,
          [In] uint cbStyxPfx,
          [In, Out] ref uint dwResult);

        /// <summary>
        /// Takes the same certificate, container, provider and key-spec arguments as the PFX
        /// builders, but has no output buffer.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_CerPairInstall(
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbCertBin,
          [In] uint cbCertBin,
          [In, MarshalAs(UnmanagedType.LPWStr)] string pwszContainerName,
          [In, MarshalAs(UnmanagedType.LPWStr)] string pwszProvName,
          [In] uint dwProvType,
          [In] uint dwKeySpec,
          [In] int bIsLocalMachine);

        /// <summary>
        /// Identified only by container name, provider name and provider type; no certificate or
        /// token key is passed.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_DeletePrivKey(
          [In, MarshalAs(UnmanagedType.LPWStr)] string pwszContainerName,
          [In, MarshalAs(UnmanagedType.LPWStr)] string pwszProvName,
          [In] uint dwProvType,
          [In] int bIsLocalMachine);

        /// <summary>
        /// Output goes to pbTokenEncMem, with capacity cbTokenEncMem and a used length returned by
        /// ref in dwEncMemBuf; pbCKA_LABEL is passed without a length argument.
        /// </summary>
        [DllImport("styxext.dll", CharSet = CharSet.Unicode)]
        internal extern static uint SxU_PfxToTokenEncMem(
          [In] uint dwTokenTypeID,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenSerial,
          [In] uint cbTokenSerial,
          [In, MarshalAs(UnmanagedType.LPWStr)] string wszPfxName,
          [In, MarshalAs(UnmanagedType.LPWStr)] string wszPassword,
          [In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbTokenEncMem,
          [In] uint cbTokenEncMem,
          [In, Out] ref uint dwEncMemBuf,
          [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbCKA_LABEL,
          [In] int bIsLocalMachine);
    }
    #endregion
}
