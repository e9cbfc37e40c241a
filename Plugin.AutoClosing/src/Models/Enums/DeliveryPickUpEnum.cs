/*
 * Lists three states: New, CookingStarted and CookingCompleted.
 */
namespace Plugin.AutoClosing.App.Models.Enums
{
    public enum DeliveryPickUpEnum
    {
        New,

        CookingStarted,

        CookingCompleted
    }
}
