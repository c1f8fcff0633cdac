using Ninject;
using Ninject.Modules;

namespace Plugin.EvbeNor.App.DependencyInjection.Controllers
{
    /// <summary>
    /// Контроллер внедрения зависимостей: держит <see cref="IKernel"/>, построенный из модуля.
    /// </summary>
    public class NinjectController
    {
        #region Private fields
        /// <summary>
        /// Модуль, с которым был создан контроллер.
        /// </summary>
        private readonly NinjectModule _module;
        #endregion

        #region Public constructors
        /// <summary>
        /// Создать контроллер с ядром из указанного модуля.
        /// </summary>
        /// <param name="module">Подкласс <see cref="NinjectModule"/>, управляющий внедрением зависимостей.</param>
        public NinjectController(NinjectModule module)
        {
            _module = module;
            SetModule(module);
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Текущее ядро внедрения зависимостей.
        /// </summary>
        public IKernel Kernel { get; private set; }
        #endregion

        #region Public methods
        /// <summary>
        /// Построить ядро из указанного модуля.
        /// </summary>
        /// <param name="module">Подкласс <see cref="NinjectModule"/>, управляющий внедрением зависимостей.</param>
        public void SetModule(NinjectModule module)
            => Kernel = new StandardKernel(module);

        /// <summary>
        /// Вернуть ядро, построенное из исходного модуля.
        /// </summary>
        public void ResetModule()
            => SetModule(_module);
        #endregion
    }
}
