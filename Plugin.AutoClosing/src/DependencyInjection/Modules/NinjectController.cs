/*
 * Builds a Ninject kernel from the module given to the constructor. The kernel can be rebuilt from
 * that stored module or from another module. On Dispose, ExternalDataStorage is saved before the
 * stored module is disposed.
 */
using System;

using Ninject;
using Ninject.Modules;

using Plugin.AutoClosing.App.Storage;

namespace Plugin.AutoClosing.App.DependencyInjection.Modules
{
    /// <summary>
    /// Настройка DI
    /// </summary>
    public class NinjectController : IDisposable
    {
        public IKernel Kernel { get; private set; } = null;


        /// <summary>
        /// The module from the constructor. ResetModule always rebuilds from it, and SetModule does
        /// not replace it, so a later reset returns the kernel to this module.
        /// </summary>
        private readonly NinjectModule Module;

        /// <summary>
        /// Инициализирует новый экзамепляр класса NinjectController.
        /// </summary>
        /// <param name="modul">The modul.</param>
        public NinjectController(NinjectModule modul)
        {
            Module = modul;
            ResetModule();
        }

        public void ResetModule()
        {
            Kernel = new StandardKernel(Module);
        }

        public void SetModule(NinjectModule ninjectModule)
        {
            Kernel = new StandardKernel(ninjectModule);
        }

        public void Dispose()
        {
            ExternalDataStorage.Save();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Module?.Dispose();
            }
        }

        ~NinjectController()
        {
            Dispose(false);
        }
    }
}
