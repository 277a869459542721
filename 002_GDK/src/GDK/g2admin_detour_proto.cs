/*
 * Wraps a native admin detour protocol client behind one process-wide instance. startup() releases
 * any earlier native instance, creates a new one from _param, registers four managed delegates as
 * callbacks, then starts it. The handle it gets back is passed to every later native call. Native
 * code reports connects, disconnects, alive-check replies and REST API responses through those
 * delegates, which unpack wparam and lparam and forward the data to the listener given to
 * set_listener. The callbacks call that listener without a null check, so set_listener must run
 * before any event can arrive.
 */
using System;
using System.Runtime.InteropServices;

namespace GDK
{
    public class g2admin_detour_proto
    {
        // handle
        private int _handle = 0;
        /// <summary>
        /// Handed to the native initializer in startup; the constructor sets it to IntPtr.Zero and
        /// nothing in this class changes it afterwards.
        /// </summary>
        private IntPtr _param;

        // listener
        private g2admin_detour_proto_listener _listener = null;

        // library function
        [DllImport("G2ClientGDKx86.dll")]
        static extern protected void g2_admin_detour_proto_register_callback(int handle, UInt32 type, G2FUN_LISTENER func);
        [DllImport("G2ClientGDKx86.dll")]
        static extern protected int g2_admin_detour_proto_initialize(IntPtr param);
        [DllImport("G2ClientGDKx86.dll")]
        static extern protected void g2_admin_detour_proto_finalize(int handle);
        /// <summary>
        /// UnmanagedType.U1 marshals the bool as a single byte, both for the return value and for
        /// the use argument.
        /// </summary>
        [DllImport("G2ClientGDKx86.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern protected bool g2_admin_detour_proto_options_dispatcher_iocp_use(int handle,
            [MarshalAs(UnmanagedType.U1)] bool use, int threads);
        [DllImport("G2ClientGDKx86.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern protected bool g2_admin_detour_proto_options_session_timeout(int handle, UInt32 timeout);
        [DllImport("G2ClientGDKx86.dll")]
        static extern protected void g2_admin_detour_proto_startup(int handle);
        [DllImport("G2ClientGDKx86.dll")]
        static extern protected void g2_admin_detour_proto_cleanup(int handle);
        /// <summary>
        /// Returns the native int result directly; res is filled by the native side through the out
        /// parameter.
        /// </summary>
        [DllImport("G2ClientGDKx86.dll")]
        static extern protected int g2_admin_detour_proto_connect(int handle,
            ref G2NETWORK_INFO ni,
            ref G2CONNECT_OPTIONS options,
            out G2CONNECT_RES res);
        [DllImport("G2ClientGDKx86.dll")]
        static extern protected int g2_admin_detour_proto_connect_on_active_directory(int handle,
            ref G2NETWORK_INFO ni,
            ref G2CONNECT_OPTIONS options,
            out G2CONNECT_RES res);
        [DllImport("G2ClientGDKx86.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern protected bool g2_admin_detour_proto_disconnect(int handle, int channel,
            [MarshalAs(UnmanagedType.U1)] bool graceful);
        [DllImport("G2ClientGDKx86.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern protected bool g2_admin_detour_proto_is_connecting(int handle, int channel);
        [DllImport("G2ClientGDKx86.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern protected bool g2_admin_detour_proto_is_connected(int handle, int channel);
        [DllImport("G2ClientGDKx86.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern protected bool g2_admin_detour_proto_is_disconnecting(int handle, int channel);
        [DllImport("G2ClientGDKx86.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern protected bool g2_admin_detour_proto_is_disconnected(int handle, int channel);
        [DllImport("G2ClientGDKx86.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern protected bool g2_admin_detour_proto_is_disconnectable(int handle, int channel);
        [DllImport("G2ClientGDKx86.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern protected bool g2_admin_detour_proto_request_alive_check(int handle, int channel, int check);
        [DllImport("G2ClientGDKx86.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern protected bool g2_admin_detour_proto_request_rest_api(
            int handle, int channel, ref G2REST_API_REQUEST_V1 req);

        // constructor / destructor
        private g2admin_detour_proto()
        {
            _param = IntPtr.Zero;
            // The delegates are held in instance fields so the garbage collector keeps them alive
            // while native code holds the function pointers registered in startup.
            _p2_on_connected = new G2FUN_LISTENER(on_connected);
            _p2_on_disconnected = new G2FUN_LISTENER(on_disconnected);
            _p2_on_receive_alive_check = new G2FUN_LISTENER(on_receive_alive_check);
            _p2_on_receive_rest_api = new G2FUN_LISTENER(on_receive_rest_api);
        }
        /// <summary>
        /// Releases the native instance if a handle is still open when the object is finalized.
        /// </summary>
        ~g2admin_detour_proto()
        {
            cleanup();
        }
        // singleton
        public static g2admin_detour_proto s_singleton = new g2admin_detour_proto();
        /// <summary>
        /// The constructor is private and s_singleton is created eagerly, so every caller shares
        /// this one instance and its handle.
        /// </summary>
        public static g2admin_detour_proto get()
        {
            return s_singleton;
        }
        private void register_callback(G2ADMIN_DETOUR_PROTO_CALLBACK.TYPE id, G2FUN_LISTENER fn)
        {
            // The enum value is cast to UInt32 for the native type id; this uses the current
            // _handle, so it only makes sense after initialize has set it.
            g2_admin_detour_proto_register_callback(_handle, (UInt32)id, fn);
        }
        /// <summary>
        /// Returns 0 before startup or after cleanup, and otherwise the handle from the last
        /// initialize.
        /// </summary>
        public int safe_handle()
        {
            // never fail
            return _handle;
        }
        public void startup()
        {
            // Calling cleanup first means a second startup stops and finalizes the previous native
            // instance instead of dropping its handle.
            cleanup();
            _handle = g2_admin_detour_proto_initialize(_param);
            // The callbacks are registered between initialize and the native startup call, so they
            // are in place before the instance starts running.
            register_callback(G2ADMIN_DETOUR_PROTO_CALLBACK.TYPE.on_connected, _p2_on_connected);
            register_callback(G2ADMIN_DETOUR_PROTO_CALLBACK.TYPE.on_disconnected, _p2_on_disconnected);
            register_callback(G2ADMIN_DETOUR_PROTO_CALLBACK.TYPE.on_receive_alive_check, _p2_on_receive_alive_check);
            register_callback(G2ADMIN_DETOUR_PROTO_CALLBACK.TYPE.on_receive_rest_api, _p2_on_receive_rest_api);
            g2_admin_detour_proto_startup(_handle);
        }
        public void cleanup()
        {
            if (_handle != 0)
            {
                // The handle is copied and _handle is zeroed before the native calls, so a nested
                // or repeated cleanup sees 0 and skips the release.
                int h = _handle;
                _handle = 0;
                // The native cleanup runs before finalize, on the same saved handle.
                g2_admin_detour_proto_cleanup(h);
                g2_admin_detour_proto_finalize(h);
            }
        }
        public void set_listener(g2admin_detour_proto_listener listener)
        {
            _listener = listener;
        }
        /// <summary>
        /// Options go to whichever instance _handle names, so they apply to the instance created by
        /// the most recent startup.
        /// </summary>
        public bool options_dispatcher_iocp_use(bool use, int threads)
        {
            return g2_admin_detour_proto_options_dispatcher_iocp_use(_handle, use, threads);
        }
        public bool options_session_timeout(UInt32 timeout)
        {
            return g2_admin_detour_proto_options_session_timeout(_handle, timeout);
        }
        public int connect(ref G2NETWORK_INFO ni, ref G2CONNECT_OPTIONS options,
            out G2CONNECT_RES res)
        {
            return g2_admin_detour_proto_connect(_handle, ref ni, ref options, out res);
        }
        public int connect_on_active_directory(ref G2NETWORK_INFO ni, ref G2CONNECT_OPTIONS options,
            out G2CONNECT_RES res)
        {
            return g2_admin_detour_proto_connect_on_active_directory(_handle, ref ni, ref options, out res);
        }
        /// <summary>
        /// All channel queries and requests below pass the shared handle plus the caller's channel
        /// id straight through and return the native result unchanged.
        /// </summary>
        public bool disconnect(int channel, bool graceful)
        {
            return g2_admin_detour_proto_disconnect(_handle, channel, graceful);
        }
        public bool is_connecting(int channel)
        {
            return g2_admin_detour_proto_is_connecting(_handle, channel);
        }
        public bool is_connected(int channel)
        {
            return g2_admin_detour_proto_is_connected(_handle, channel);
        }
        public bool is_disconnecting(int channel)
        {
            return g2_admin_detour_proto_is_disconnecting(_handle, channel);
        }
        public bool is_disconnected(int channel)
        {
            return g2_admin_detour_proto_is_disconnected(_handle, channel);
        }
        public bool is_disconnectable(int channel)
        {
            return g2_admin_detour_proto_is_disconnectable(_handle, channel);
        }
        public bool request_alive_check(int channel, int check)
        {
            return g2_admin_detour_proto_request_alive_check(_handle, channel, check);
        }
        public bool request_rest_api(int channel, ref G2REST_API_REQUEST req)
        {
            // The request is converted to the V1 layout for the native call. Its converted form is
            // released right after the call whatever the result, and r is then returned.
            G2REST_API_REQUEST_V1 v = req.to();
            bool r = g2_admin_detour_proto_request_rest_api(_handle, channel, ref v);
            G2REST_API_REQUEST.release(ref v);
            return r;
        }

        // callback functions
        private G2FUN_LISTENER _p2_on_connected;
        private G2FUN_LISTENER _p2_on_disconnected;
        private G2FUN_LISTENER _p2_on_receive_alive_check;
        private G2FUN_LISTENER _p2_on_receive_rest_api;

        // on connected
        int on_connected(int handle, UInt32 wparam, int lparam, IntPtr uparam)
        {
            // unmarshalling
            int channel = (int)wparam;

            // convert
            _listener.on_g2admin_detour_proto_connected(
                handle, channel);

            // Each callback returns 1 to the native dispatcher once the listener call has
            // returned.
            return 1;
        }
        // on disconnected
        int on_disconnected(int handle, UInt32 wparam, int lparam, IntPtr uparam)
        {
            // unmarshalling
            int channel = (int)wparam;
            // lparam carries the address of a disconnect struct, which is copied into a managed
            // struct before reason and reason_user are cast to their enum types.
            G2ADMIN_DETOUR_PROTO_PARAM_DISCONNECT param = (G2ADMIN_DETOUR_PROTO_PARAM_DISCONNECT)
                Marshal.PtrToStructure(new IntPtr(lparam), typeof(G2ADMIN_DETOUR_PROTO_PARAM_DISCONNECT));

            // convert
            _listener.on_g2admin_detour_proto_disconnected(handle, channel,
                (G2DISCONNECT_REASON.TYPE)param.reason,
                (G2SERVICE_LOGIN_FAIL_REASON.TYPE)param.reason_user);

            // Returns only after the listener has handled the disconnect; an exception thrown by
            // the listener would escape into the native caller.
            return 1;
        }
        // on receive response alive check
        int on_receive_alive_check(int handle, UInt32 wparam, int lparam, IntPtr uparam)
        {
            // unmarshalling
            int channel = (int)wparam;
            // For alive checks the value arrives in lparam itself rather than behind a pointer,
            // and it is forwarded to the listener as is.
            int check = lparam;

            // convert
            _listener.on_g2admin_detour_proto_receive_response_alive_check(
                handle, channel, check);

            return 1;
        }
        // on_receive_rest_api
        int on_receive_rest_api(int handle, UInt32 wparam, int lparam, IntPtr uparam)
        {
            // unmarshalling
            int channel = (int)wparam;
            // lparam points to a native response in the V1 layout; PtrToStructure copies it into a
            // managed struct.
            G2REST_API_RESPONSE_V1 res_v1 = (G2REST_API_RESPONSE_V1)
                Marshal.PtrToStructure(new IntPtr(lparam), typeof(G2REST_API_RESPONSE_V1));

            // convert
            G2REST_API_RESPONSE res = new G2REST_API_RESPONSE();
            // from converts the V1 copy into the managed response type, and the listener receives
            // that managed response by ref.
            res.from(res_v1);
            _listener.on_g2admin_detour_proto_receive_rest_api(handle, channel, ref res);

            return 1;
        }
    }
}
