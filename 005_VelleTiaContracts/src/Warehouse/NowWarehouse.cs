/*
 * Names the warehouse engine as "duckdb" in one shared string constant.
 */
namespace VelleTia.Contracts.Warehouse;

public static class NowWarehouse
{
    public const string Engine = "duckdb";
}
