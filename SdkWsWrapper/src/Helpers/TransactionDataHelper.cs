/*
 * Converts level-3 line items from the WebSocket request type into the data-contract Level3Item
 * type, turning numeric fields into strings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using SdkWsWrapper.pos.data;

namespace SdkWsWrapper.Helpers
{
    public static class TransactionDataHelper
    {
        public static List<Level3Item> WebSocketLevel3ItemsToDataContractLevel3Items(List<SdkWsWrapper.WebSocket.Requests.Level3Item> webSocketLevel3Items)
        {
            // A null input list yields null, while an empty list yields an empty list.
            if (webSocketLevel3Items == null)
            {
                return null;
            }

            var dataContractLevel3Items = new List<Level3Item>();

            for (int index = 0; index <= webSocketLevel3Items.Count - 1; index++)
            {
                var webSocketLevel3Item = webSocketLevel3Items[index];
                // Price, discount amount and discount rate use the "0.00" format in the current
                // culture (e.g. 5 becomes "5.00" and 2.345 becomes "2.35"); quantity uses the
                // default ToString and description is copied into itemDesc.
                var dataContractLevel3Item = new Level3Item
                {
                    itemDesc = webSocketLevel3Item.description,
                    unitOfMeasure = webSocketLevel3Item.unitOfMeasure,
                    price = webSocketLevel3Item.price.ToString("0.00"),
                    quantity = webSocketLevel3Item.quantity.ToString(),
                    productCode = webSocketLevel3Item.productCode,
                    itemDiscountAmount = webSocketLevel3Item.discountAmount.ToString("0.00"),
                    itemDiscountRate = webSocketLevel3Item.discountRate.ToString("0.00")
                };
                dataContractLevel3Items.Add(dataContractLevel3Item);
            }
            return dataContractLevel3Items;
        }

    }
}
