/*
 * Names the configuration file config.xml and builds the default PluginConfig that
 * BaseConfigLoader caches and writes out when no readable file exists. The defaults select version
 * V1 through ClosedType but also fill in a V2 entry, so a config written from them carries
 * settings for both versions.
 */
using System.Collections.Generic;
using Plugin.AutoClosing.App.Models.Config;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

namespace Plugin.AutoClosing.App.Helpers.Config
{
    /// <summary>
    /// Sealed and internal; all loading, caching and recovery come from the base class, which uses
    /// the file name and defaults given here.
    /// </summary>
    internal sealed class PluginConfigLoader : BaseConfigLoader<PluginConfig>
    {
        protected override string ConfigFileName => "config.xml";

        /// <summary>
        /// Returns a new object graph on each call, so changes to one result do not affect later
        /// defaults. The V2 entry allows 20 close attempts, closes orders on open session, sends
        /// error notifications and leaves CloseOnClear off.
        /// </summary>
        protected override PluginConfig GetDefaultConfig()
        {
            // Because IsUsedVersion is "V1", ClosedType.UseOrderStatus returns false for these
            // defaults; setting the file to "V2", in any case and with surrounding spaces allowed,
            // makes it return true.
            return new PluginConfig
            {
                IsEnabled = true,
                ClosedTypes = new ClosedTypes
                {
                    ClosedType = new ClosedType
                    {
                        IsUsedVersion = "V1"
                    }
                },

                Versions = new Version
                {
                    new V1
                    {
                        // Each V1 rule is inactive with both status flags off, so under V1 the
                        // defaults close nothing until the file turns a rule on; the two time
                        // rules hold 24 hours, which serializes as "1.00:00:00".
                        VersionType= "V1",
                        DeliverySessionCloseRule = new DeliverySessionCloseRuleConfig
                        {
                            IsActive = false,
                            IsClosingOnWayStatus = false,
                            IsClosingDeliveredStatus = false
                        },
                        DeliveryTimeCloseRule = new DeliveryTimeCloseRuleConfig
                        {
                            IsActive = false,
                            IsClosingOnWayStatus = false,
                            IsClosingDeliveredStatus = false,
                            Time = System.TimeSpan.FromHours(24)
                        },
                        DeliveryStatusCloseRule = new DeliveryStatusCloseRuleConfig
                        {
                            IsActive = false,
                            IsClosingOnWayStatus = false,
                            IsClosingDeliveredStatus = false
                        },
                        SelfDeliverySessionCloseRule = new SelfDeliverySessionCloseRuleConfig
                        {
                            IsActive = false,
                            IsClosingCookingStatus = false,
                            IsClosingCookedStatus = false
                        },
                        SelfDeliveryTimeCloseRule = new SelfDeliveryTimeCloseRuleConfig
                        {
                            IsActive = false,
                            IsClosingCookingStatus = false,
                            IsClosingCookedStatus = false,
                            Time = System.TimeSpan.FromHours(24)
                        },
                        SelfDeliveryStatusCloseRule = new SelfDeliveryStatusCloseRuleConfig
                        {
                            IsActive = false,
                            IsClosingCookingStatus = false,
                            IsClosingCookedStatus = false
                        }
                    },
                    new V2
                    {
                        VersionType = "V2",
                        MaxCloseAttemptsCount = 20,
                        CloseOnClear = false,
                        CloseOrdersOnOpenSession = true,
                        SendErrorNotification = true,
                        OrderSources = new List<OrderSource>
                        {
                            new OrderSource{
                                // Closure states are stored as enum member names through ToString,
                                // so this source keeps "Bill", "Served" and "CookingCompleted" as
                                // text in the XML. Only the second source below enables its
                                // storage-limit rule, with its OrderTypes text and a StorageLimit
                                // of 120.
                                Name = "",
                                CloseCommonOrders = new CloseCommonOrders{ClosureOrderState = OrderStatus.Bill.ToString()},
                                CloseDeliveryByCourierOrders = new CloseCommonOrders{ClosureOrderState = DeliveryStatus.Served.ToString()},
                                CloseDeliveryPickUpOrders = new CloseCommonOrders{ClosureOrderState = Models.Enums.DeliveryPickUpEnum.CookingCompleted.ToString()},
                                CloseStorageLimitOrders = new CloseStorageLimitOrders{IsActive = false, OrderTypes = string.Empty, StorageLimit = 0}
                            },
                            new OrderSource{
                                Name = "MOP",
                                CloseCommonOrders = new CloseCommonOrders{ClosureOrderState = OrderStatus.Bill.ToString()},
                                CloseDeliveryByCourierOrders = new CloseCommonOrders{ClosureOrderState = DeliveryStatus.Served.ToString()},
                                CloseDeliveryPickUpOrders = new CloseCommonOrders{ClosureOrderState = Models.Enums.DeliveryPickUpEnum.CookingCompleted.ToString()},
                                CloseStorageLimitOrders = new CloseStorageLimitOrders{IsActive = true, OrderTypes = "Автораздача", StorageLimit = 120}
                            }
                        }
                    }
                }
            };
        }
    }
}
