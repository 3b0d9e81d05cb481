/*
 * Declares the engine's C entry point and the Windows functions the bridge imports, plus delegate
 * types and struct layouts matching the C headers. rime_get_api gives the address of a function
 * table laid out like RimeApi. Each IntPtr field of that table or of RimeLeversApi can be turned
 * into a callable delegate through Fn with the matching delegate type. Strings cross as IntPtr to
 * NUL-terminated UTF-8 buffers.
 */
using System;
using System.Runtime.InteropServices;

namespace CalnoZa
{
    /// <summary>
    /// The engine's C API (rime_api.h, rime_levers_api.h) and the few Windows calls the bridge
    /// makes.
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// DllImport resolves the library on the first call, so a SetDllDirectory call meant to
        /// locate it must come before that call.
        /// </summary>
        [DllImport("calnoza-core.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr rime_get_api();

        /// <summary>
        /// T must be the delegate type whose signature matches the function at fn, because a
        /// mismatch is not detected. Marshal.GetDelegateForFunctionPointer throws for a zero
        /// pointer, which is what a table field left unset reads as.
        /// </summary>
        internal static T Fn<T>(IntPtr fn)
        {
            return Marshal.GetDelegateForFunctionPointer<T>(fn);
        }

        // Bool is int and RimeSessionId is uintptr_t in rime_api.h; size_t is passed as IntPtr.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void SetupFn(IntPtr traits);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void VoidFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int BoolFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int RunTaskFn(IntPtr taskName);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate UIntPtr SessionIdFn();
        /// <summary>
        /// The pointer argument stands for whatever the function takes after the session, such as a
        /// string or an out struct. The int result is the header's Bool.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SessionIdPtrFn(UIntPtr session, IntPtr arg);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SessionIdArgFn(UIntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int FreeStructFn(IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr FindModuleFn(IntPtr moduleName);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr GetApiFn();
        /// <summary>
        /// The iterator is passed by ref, so the engine updates ptr and i in the caller's copy.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int IterInitFn(ref RimeUserDictIterator iter);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr NextDictFn(ref RimeUserDictIterator iter);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void IterDestroyFn(ref RimeUserDictIterator iter);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int DictNameFn(IntPtr name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int DictFileFn(IntPtr dictName, IntPtr textFile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void SyncDirFn(IntPtr dir, IntPtr bufferSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int DeployConfigFn(IntPtr fileName, IntPtr versionKey);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a false result happened.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetDllDirectory(string path);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetKeyboardLayout(uint threadId);

        [DllImport("user32.dll")]
        internal static extern void keybd_event(byte vk, byte scan, uint flags, IntPtr extraInfo);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr LoadKeyboardLayoutW(string klid, uint flags);

        /// <summary>
        /// A zero return means failure or timeout, and result then carries nothing useful.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SendMessageTimeoutW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam,
            uint flags, uint timeout, out UIntPtr result);
    }

    // Field order follows the headers; function pointers are IntPtr, and each struct ends at the
    // last member the bridge reads.
    [StructLayout(LayoutKind.Sequential)]
    internal struct RimeTraits
    {
        /// <summary>
        /// In rime_api.h, data_size holds the struct size minus the size of data_size itself, which
        /// is how the engine knows which fields the caller has.
        /// </summary>
        public int data_size;
        public IntPtr shared_data_dir, user_data_dir, distribution_name, distribution_code_name,
            distribution_version, app_name, modules;
        public int min_log_level;
        public IntPtr log_dir, prebuilt_data_dir, staging_dir;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RimeComposition
    {
        public int length, cursor_pos, sel_start, sel_end;
        public IntPtr preedit;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RimeCandidate
    {
        /// <summary>
        /// Each candidate is three pointers wide, 24 bytes in a 64-bit process. That is the stride
        /// for walking the array that menu.candidates points to.
        /// </summary>
        public IntPtr text, comment, reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RimeMenu
    {
        public int page_size, page_no, is_last_page, highlighted_candidate_index, num_candidates;
        public IntPtr candidates, select_keys;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RimeContext
    {
        public int data_size;
        /// <summary>
        /// The nested structs are laid out inline, in sequence after data_size, as in the C struct.
        /// </summary>
        public RimeComposition composition;
        public RimeMenu menu;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RimeModule
    {
        public int data_size;
        public IntPtr module_name, initialize, finalize, get_api;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RimeApi
    {
        public int data_size;
        /// <summary>
        /// The engine reads these by position, so inserting, dropping or reordering a name shifts
        /// every later field onto the wrong function.
        /// </summary>
        public IntPtr setup, set_notification_handler, initialize, finalize, start_maintenance,
            is_maintenance_mode, join_maintenance_thread, deployer_initialize, prebuild, deploy,
            deploy_schema, deploy_config_file, sync_user_data, create_session, find_session,
            destroy_session, cleanup_stale_sessions, cleanup_all_sessions, process_key,
            commit_composition, clear_composition, get_commit, free_commit, get_context,
            free_context, get_status, free_status, set_option, get_option, set_property,
            get_property, get_schema_list, free_schema_list, get_current_schema, select_schema,
            schema_open, config_open, config_close, config_get_bool, config_get_int,
            config_get_double, config_get_string, config_get_cstring, config_update_signature,
            config_begin_map, config_next, config_end, simulate_key_sequence, register_module,
            find_module, run_task, get_shared_data_dir, get_user_data_dir, get_sync_dir,
            get_user_id, get_user_data_sync_dir;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RimeUserDictIterator
    {
        /// <summary>
        /// Both fields are iterator state owned by the engine and are only carried between calls.
        /// </summary>
        public IntPtr ptr;
        public UIntPtr i;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RimeLeversApi
    {
        public int data_size;
        /// <summary>
        /// This is read from the address a module's get_api returns. Like RimeApi, its order must
        /// match the header exactly.
        /// </summary>
        public IntPtr custom_settings_init, custom_settings_destroy, load_settings, save_settings,
            customize_bool, customize_int, customize_double, customize_string, is_first_run,
            settings_is_modified, settings_get_config, switcher_settings_init,
            get_available_schema_list, get_selected_schema_list, schema_list_destroy,
            get_schema_id, get_schema_name, get_schema_version, get_schema_author,
            get_schema_description, get_schema_file_path, select_schemas, get_hotkeys,
            set_hotkeys, user_dict_iterator_init, user_dict_iterator_destroy, next_user_dict,
            backup_user_dict, restore_user_dict, export_user_dict, import_user_dict;
    }
}
