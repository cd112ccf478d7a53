/*
 * Serves a local HTTP debug endpoint. The constructor collects the given modules plus one instance
 * of each assembly type implementing IDebugModule. Start opens an HttpListener on the endpoint
 * prefix and runs an accept loop on its own thread. Each request is handled on the thread pool by
 * the first module whose Handles accepts the URL, and that module receives the shared
 * DebugContext. The loop ends when Stop clears the running flag or the token is cancelled.
 */
using System.Net;
using Mindscape.Elrolix.Agent.Services.DebugModules;
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

namespace Mindscape.Elrolix.Agent.Services;

    public class DebugContext
    {
        public TraceManager TraceManager { get; set; }
        
        public IAsyncCorrelationManager AsyncCorrelationManager { get; set; }
    }

    public class DebugService : IDisposable
    {
        private readonly string _endpoint;
        private readonly CancellationToken _token;
        private HttpListener _listener;
        private DebugContext _context;
        private bool _running;
        /// <summary>
        /// Order matters: HandleRequest uses the first matching module, and modules passed in come
        /// before discovered ones. A type that is both passed in and discovered therefore appears
        /// twice, with the passed-in instance winning.
        /// </summary>
        private readonly List<IDebugModule> _modules = [];

        public DebugService(string endpoint, List<IDebugModule> modules, CancellationToken token)
        {
            _endpoint = endpoint;
            _token = token;
            _modules.AddRange(modules);
            var inThisAssembly = GetType().Assembly.GetTypes();

            foreach (var type in inThisAssembly)
            {
                // GetInterface by full name matches types whose class hierarchy implements
                // IDebugModule anywhere. Types without a public parameterless constructor throw
                // MissingMethodException below and are skipped.
                if (type.GetInterface(typeof(IDebugModule).FullName!) == null) continue;

                try
                {
                    var instance = Activator.CreateInstance(type) as IDebugModule;
                    _modules.Add(instance);
                }
                catch (MissingMethodException)
                {
                }
            }
        }

        public void Start(DebugContext context)
        {
            // The context must be set before the thread starts, because request handlers read
            // _context.
            _context = context;
            _listener = new HttpListener();
            _listener.Prefixes.Add(_endpoint);
            _listener.Start();
            _running = true;
            var listenerThread = new Thread(Execute);
            listenerThread.Start();
        }

        private void Execute()
        {
            while (_running && !_token.IsCancellationRequested)
            {
                try
                {
                    // Waiting with the token lets cancellation end a blocked accept. The accepted
                    // context is handed to the thread pool so the loop can accept the next request
                    // at once.
                    var result = _listener.GetContextAsync();
                    result.Wait(_token);
                    var context = result.GetAwaiter().GetResult();

                    ThreadPool.QueueUserWorkItem(_ => HandleRequest(context));
                }
                catch (OperationCanceledException)
                {
                    // Expected on service shutdown (cancellation token signalled).
                    _running = false;
                }
                catch (HttpListenerException)
                {
                }
                catch (AggregateException)
                {
                    // The pending accept fails when the listener is stopped under it.
                }

                // A short pause on every pass, which also keeps the loop from spinning when
                // accepts fail repeatedly with HttpListenerException.
                Thread.Sleep(10);
            }
        }

        private void HandleRequest(HttpListenerContext context)
        {
            foreach (var module in _modules)
            {
                if (module.Handles(context.Request.Url))
                {
                    var response = module.Handle(context.Request.Url, _context);

                    try
                    {
                        // Every request a module handles gets status 200 and a JSON content type,
                        // whatever the module returned.
                        context.Response.ContentType = "application/json";
                        context.Response.StatusCode = 200;
                        // Disposing the writer closes the response output stream, and
                        // Response.Close then ends the exchange.
                        using (var writer = new StreamWriter(context.Response.OutputStream))
                        {
                            writer.Write(response);
                            writer.Flush();
                            writer.Close();
                        }
                        context.Response.Close();
                    }
                    catch (HttpListenerException)
                    {
                        // the caller has aborted the connection, so ignore
                    }
                    
                    return;
                }
            }
            // No module claimed the URL, so the request gets a 404 with an empty body.
            context.Response.StatusCode = 404;
            context.Response.Close();
        }

        public void Stop()
        {
            _running = false;
            _context = null;
            // The loop may be blocked in Wait at this point. Stopping the listener fails the
            // pending accept, which lets the loop see the cleared flag.
            Thread.Sleep(50);
            _listener?.Stop();
        }

        public void Dispose()
        {
            // _listener is created only by Start, so Dispose before Start does nothing.
            if (_listener != null)
            {
                Stop();
            }
        }
    }
