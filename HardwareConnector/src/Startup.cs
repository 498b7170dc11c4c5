/*
 * Configures the ASP.NET Core host: a 3 second shutdown timeout, WebSockets with a 30 second
 * keep-alive, and one terminal handler for every request. That handler accepts a WebSocket only
 * for WebSocket requests that are in Development or pass HeaderWhitelistHandler, and then awaits
 * processing by a SocketSession for that socket. All other requests get status 400.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Sentry;
using HardwareConnector.RawPrint;

namespace HardwareConnector {
public class Startup {
    public void ConfigureServices(IServiceCollection services) {
        services.Configure<HostOptions>((opts => opts.ShutdownTimeout = TimeSpan.FromSeconds(3)));
    }
    

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env) {
        if (env.IsDevelopment()) 
            app.UseDeveloperExceptionPage();
        
        var webSocketOptions = new WebSocketOptions() {
            KeepAliveInterval = TimeSpan.FromSeconds(30)
        };
        app.UseWebSockets(webSocketOptions);

        // Registers codepages encodings for deserializing non-standard encodings
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);


        // Loaded once at startup, before the handler below checks any request.
        HeaderWhitelistHandler.LoadCustomDomainWhiteList();
        app.Run(async (context) => {
            // In Development the whitelist check is skipped.
            if (context.WebSockets.IsWebSocketRequest && (env.IsDevelopment() || HeaderWhitelistHandler.IsWhitelisted(context.Request))) {
                System.Net.WebSockets.WebSocket webSocket = await context.WebSockets.AcceptWebSocketAsync();
                var session = new SocketSession(new ClientSocket(webSocket));
                await session.ProcessSocketCommunication();
            } else {
                // Not an accepted websocket request
                context.Response.StatusCode = 400;
            }
        });

    }
}
}
