/*
 * Opens a PE file as a data file and counts the message IDs in its message table resource. The
 * constructor loads the file into _hModule, MessageTableCount(language) reads from that handle,
 * and Dispose releases it. Nothing is thrown when the file fails to load: _hModule stays zero and
 * MessageTableCount returns -1. The two enumeration callbacks print resource types and names to
 * the console.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32Resources
{
    class Win32Resource : IDisposable
    {
        # region Constants

        private const uint RT_CURSOR = 1;
        private const uint RT_BITMAP = 2;
        private const uint RT_ICON = 3;
        private const uint RT_MENU = 4;
        private const uint RT_DIALOG = 5;
        private const uint RT_STRING = 6;
        private const uint RT_FONTDIR = 7;
        private const uint RT_FONT = 8;
        private const uint RT_ACCELERATOR = 9;
        private const uint RT_RCDATA = 10;
        private const uint RT_MESSAGETABLE = 11;

        /// <summary>
        /// Maps the file for its resources only, so its entry point code is not run.
        /// </summary>
        private const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;
        
        # endregion Constants

        #region Delegate

        // Create delegates for the enum methods
        protected delegate bool EnumResNameDelegate ( IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam );
        protected delegate bool EnumResTypeDelegate ( IntPtr hModule, IntPtr lpszType, IntPtr lParam );

        # endregion

        # region Structure

        /// <summary>
        /// Matches the layout of a Win32 message table block: the IDs LowId through HighId
        /// inclusive, and the offset to their entries.
        /// </summary>
        protected struct _MESSAGE_RESOURCE_BLOCK
        {
            public UInt32   LowId;
            public UInt32   HighId;
            public UInt32   OffsetToEntries;
        }

        /// <summary>
        /// Matches the header of a message table resource. Blocks holds only the first of
        /// NumberOfBlocks blocks, so only that block's range can be read through this struct.
        /// </summary>
        protected struct _MESSAGE_RESOURCE_DATA
        {
            public UInt32   NumberOfBlocks;
            public _MESSAGE_RESOURCE_BLOCK Blocks;
        }

        #endregion

        /// <summary>
        /// Zero when loading failed or after Dispose; the public MessageTableCount checks it before
        /// any use.
        /// </summary>
        protected IntPtr _hModule; // handle of loaded library

        #region DLL Imports

        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern IntPtr LoadLibraryEx ( string lpFileName, IntPtr hFile, uint dwFlags );
        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern bool FreeLibrary ( IntPtr hModule );
        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern IntPtr LoadResource ( IntPtr hModule, IntPtr hResInfo );
        [DllImport("kernel32.dll", SetLastError = true)]
        protected unsafe static extern void* LockResource ( IntPtr hResData );
        [DllImport ( "kernel32.dll", EntryPoint = "FindResourceExW", CharSet = CharSet.Unicode, SetLastError = true ) ]
        protected static extern IntPtr FindResourceEx ( IntPtr hModule, IntPtr lpType, IntPtr lpName, ushort wLanguage );
        [DllImport ( "kernel32.dll", EntryPoint = "EnumResourceNamesW", CharSet = CharSet.Unicode, SetLastError = true ) ]
        protected static extern bool EnumResourceNamesWithName ( IntPtr hModule, string lpszType, EnumResNameDelegate lpEnumFunc, IntPtr lParam );
        [DllImport ( "kernel32.dll", EntryPoint = "EnumResourceNamesW", CharSet = CharSet.Unicode, SetLastError = true ) ]
        protected static extern bool EnumResourceNamesWithID ( IntPtr hModule, uint lpszType, EnumResNameDelegate lpEnumFunc, IntPtr lParam );
        [DllImport ( "kernel32.dll", EntryPoint = "EnumResourceTypesW", CharSet = CharSet.Unicode, SetLastError = true ) ]
        protected static extern bool EnumResourceTypes ( IntPtr hModule, EnumResTypeDelegate lpEnumFunc, IntPtr lParam );

        #endregion

        /// <summary>
        /// Ids created with MAKEINTRESOURCE are pointer values at or below 0xFFFF; anything above
        /// is a pointer to a string.
        /// </summary>
        static private bool IS_INTRESOURCE ( IntPtr value )
        {
            // Casting through long to ulong keeps all pointer bits. An address with the top bit
            // set therefore reads as a huge number and counts as a string pointer, not a small ID.
            return ( ( ulong ) ( long ) value ) <= 0x0000FFFF;
        }

        /// <summary>
        /// Throws for string-named resources, so call it only where an integer ID is certain.
        /// </summary>
        static private uint GET_RESOURCE_ID ( IntPtr value )
        {
            if ( IS_INTRESOURCE ( value ) )
                return ( uint ) ( int ) value;
            throw new NotSupportedException ( "value is not an ID!" );
        }

        static private string GET_RESOURCE_NAME ( IntPtr value )
        {
            // Integer IDs come back as decimal text, for example RT_MESSAGETABLE as "11";
            // otherwise the pointer is read as a null-terminated UTF-16 string.
            return IS_INTRESOURCE ( value ) ? value.ToString() : Marshal.PtrToStringUni ( value );
        }

        /// <summary>
        /// Looks up the message table resource named with ID 1 in the given language and counts the
        /// IDs in its first block only: HighId - LowId + 1, so LowId 1 and HighId 33 give 33.
        /// Returns -1 if the find, load or lock step fails.
        /// </summary>
        protected unsafe static int MessageTableCount ( IntPtr hModule, ushort language )
        {
            int count = -1;

            IntPtr res_info = FindResourceEx ( hModule, new IntPtr ( RT_MESSAGETABLE ), new IntPtr ( 1 ), language );
            if ( res_info != IntPtr.Zero )
            {
                IntPtr res_data = LoadResource ( hModule, res_info );
                if ( res_data != IntPtr.Zero )
                {
                    _MESSAGE_RESOURCE_DATA* data = ( _MESSAGE_RESOURCE_DATA* ) LockResource ( res_data );
                    // LockResource returns null on failure, which leaves the count at -1.
                    if ( ( uint* ) data != null )
                    {
                        try
                        {
                            count = ( int ) ( data->Blocks.HighId - data->Blocks.LowId ) + 1;
                        }
                        catch ( Exception )
                        {
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Has the EnumResNameDelegate shape; returning true tells Windows to keep enumerating.
        /// </summary>
        static private bool EnumRes ( IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam )
        {
            Console.WriteLine ( "Type: {0}", GET_RESOURCE_NAME ( lpszType ) );
            Console.WriteLine ( "Name: {0}", GET_RESOURCE_NAME ( lpszName ) );

            return true;
        }

        /// <summary>
        /// Has the EnumResTypeDelegate shape; returning true keeps the enumeration going.
        /// </summary>
        static private bool EnumType ( IntPtr hModule, IntPtr lpszType, IntPtr lParam )
        {
            Console.WriteLine ( "Type: {0}", GET_RESOURCE_NAME ( lpszType ) );

            return true;
        }

        /// <summary>
        /// Returns -1 when the constructor failed to load the file or the object was already
        /// disposed.
        /// </summary>
        public int MessageTableCount ( ushort language )
        {
            if ( _hModule != IntPtr.Zero )
                return MessageTableCount ( _hModule, language );

            return -1;
        }

        // Constructor
        public Win32Resource(string filename)
        {
            // LoadLibraryEx returns zero on failure and sets the last error; the constructor does
            // not check it.
            _hModule = LoadLibraryEx ( filename, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE );
        }

        // Cleanup
        public void Dispose()
        {
            // Resetting the handle to zero afterwards makes a second Dispose do nothing.
            if ( _hModule != IntPtr.Zero ) 
                FreeLibrary ( _hModule );

            _hModule = ( IntPtr ) 0;
        }
    }
}
