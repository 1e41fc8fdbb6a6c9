/*
 * Hosts the Blazor UI in a WPF window: the constructor builds the service provider, stores it as
 * the "services" window resource and keeps the agent gateway returned by DesktopStartup.Start. On
 * close, the first Closing is cancelled, the window hidden, the gateway disposed within two
 * seconds, then the application shut down and the process killed.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using AccountingSaaS.UI;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using AccountingSaaS.UI.Services.Agent;
using AccountingSaaS.Agent;
using System.Threading.Tasks;

namespace AccountingSaaS.Desktop
{
    public class RoutesWrapper : AccountingSaaS.UI.Components.Routes
    {
    }

    public partial class MainWindow : Window
    {
        private AgentGatewayHost? _agentGateway;
        /// <summary>
        /// Set on the first close so the Closing raised again by Application.Shutdown passes
        /// through instead of being cancelled again.
        /// </summary>
        private bool _isShuttingDown = false;

        public MainWindow()
        {
            try
            {
                InitializeComponent();
                this.Closing += OnWindowClosing;

                var serviceCollection = new ServiceCollection();
                serviceCollection.AddWpfBlazorWebView();

                // The registrations and start-up steps live in DesktopStartup, shared with the
                // browser host and the tests.
                serviceCollection.AddDesktopServices();

                var services = serviceCollection.BuildServiceProvider();

                this.Resources.Add("services", services);

                _agentGateway = DesktopStartup.Start(services);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error initializing MainWindow: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}", "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Rethrowing after the message box means construction still fails.
                throw;
            }
        }

        private async void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isShuttingDown)
            {
                return;
            }

            // Cancel must be set before the first await, because the event has already returned by
            // the time the method resumes.
            e.Cancel = true;
            _isShuttingDown = true;

            Hide();

            try
            {
                if (BlazorWebView is not null)
                {
                    BlazorWebView.HostPage = "";
                }
            }
            catch (Exception) { }
            
            try
            {
                if (_agentGateway != null)
                {
                    // If Dispose hangs, WaitAsync throws TimeoutException after two seconds; the
                    // catch swallows it and Dispose may keep running on the thread pool.
                    await Task.Run(() => _agentGateway.Dispose()).WaitAsync(TimeSpan.FromSeconds(2));
                }
            }
            catch (Exception) { }
            finally
            {
                _agentGateway = null;
            }

            System.Windows.Application.Current.Shutdown();

            await Task.Delay(500);

            // Ends the process even if Shutdown has not finished within the half-second delay.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }
}
