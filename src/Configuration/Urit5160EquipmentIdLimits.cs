namespace Urit5160.Configuration
{
    /// <summary>
    /// Ограничения кода оборудования в интерфейсе адаптера и совпадающие с проверкой при сохранении конфигурации.
    /// </summary>
    public static class Urit5160EquipmentIdLimits
    {
        /// <summary>Минимальная длина кода оборудования.</summary>
        public const int MinLength = 5;

        /// <summary>Максимальная длина кода оборудования.</summary>
        public const int MaxLength = 128;

        /// <summary>Подсказка под полем в окне адаптера.</summary>
        public const string HintText = "(5-128 символов: A-Z, a-z, 0-9, -, _)";
    }
}
