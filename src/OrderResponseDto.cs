using System;
using System.Collections.Generic;

namespace DorveLia_Models.DTOs;

/// <summary>
/// An order as the mails show it. TotalAmount is the amount after the discount.
/// </summary>
public class OrderResponseDto
{
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public string? PaymentMethod { get; set; }
    public string? Notes { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public List<OrderItemResponseDto> Items { get; set; } = new();
}
