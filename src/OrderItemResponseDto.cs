namespace DorveLia_Models.DTOs;

/// <summary>
/// One line of an order.
/// </summary>
public class OrderItemResponseDto
{
    public string? ProductName { get; set; }
    public int Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal TotalPrice { get; set; }
}
