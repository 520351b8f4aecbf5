namespace Brarovo.Front.Api.Arrivals.Models {
    /// <summary>Запрос для вывода одного заказа согласно фильтру в указанной целевой зоне.</summary>
    public class ControlAreaFilterRequest {
        /// <summary>Уникальный идентификатор целевой зоны для вывода заказа.</summary>
        public string ControlAreaUuid { get; set; }

        /// <summary>Фильтр заказа: статус и набор точек выдачи.</summary>
        public OrderStatusFilter Filter { get; set; }
    }
}
