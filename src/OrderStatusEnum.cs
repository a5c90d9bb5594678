namespace Resto.Front.Api.FenleTia
{
    /// <summary>
    /// Status of a payment record; PAYMENT comes first, as every record is created without a status.
    /// </summary>
    public enum OrderStatusEnum
    {
        PAYMENT,
        NEW,
        PAID,
        CANCELED
    }
}
