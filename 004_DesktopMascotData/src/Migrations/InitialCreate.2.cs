using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DesktopMascot.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
    }
}
