// A plain stand-in written for this project: the outside updater (and its server) cannot be had.
namespace Melmevo.Core.Updater
{
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading.Tasks;

    /// <summary>
    /// The legacy update check. There is no update server in this build, so every check answers at
    /// once with an error result that has nothing to install.
    /// </summary>
    public class CheckForUpdates
    {
        public const string NoServerMessage = "No update server is available to this build.";

        public CheckForUpdates(Product product, Assembly assembly, string applicationTitle)
        {
            this.ProductChecked = product;
        }

        /// <summary>What an update check is for.</summary>
        public enum Product
        {
            CircuitDatabase,
            CircuitTools,
            CircuitToolsV3,
        }

        public Product ProductChecked { get; }

        /// <summary>Checks the circuit database.</summary>
        public static Task<Result> CircuitDatabase() => new CheckForUpdates(Product.CircuitDatabase, null, null).GetAsync();

        /// <summary>Checks the product; without a server this is an error with nothing to install.</summary>
        public Task<Result> GetAsync() => Task.FromResult(new Result(this.ProductChecked, true, NoServerMessage));

        /// <summary>The outcome of a check and what it offers.</summary>
        public class Result
        {
            public Result(Product product, bool hasError, string errorMessage)
            {
                this.Product = product;
                this.HasError = hasError;
                this.ErrorMessage = errorMessage;
            }

            public Product Product { get; }

            public bool HasError { get; }

            public string ErrorMessage { get; }

            /// <summary>True when nothing is offered for installing.</summary>
            public bool NothingToDo => this.AppAndPlugins.Count == 0 && this.Settings.Count == 0 && this.HelpPages.Count == 0;

            /// <summary>Names of the application and plug-in packages offered.</summary>
            public List<string> AppAndPlugins { get; } = new List<string>();

            /// <summary>Names of the settings packages offered.</summary>
            public List<string> Settings { get; } = new List<string>();

            /// <summary>Names of the help pages offered.</summary>
            public List<string> HelpPages { get; } = new List<string>();
        }
    }
}
