/*
 * Value records for POS sections, container deposits with units and price, and tare weights.
 */
namespace OblaRo.Core;

public sealed record PosSection(int Id, string Name)
{
    public int? DepartmentId { get; init; }

    public string Image { get; init; } = "";
}

public sealed record ContainerDeposit(int Id, int Units, decimal Price);

public sealed record ContainerTare(int Id, decimal Weight);
