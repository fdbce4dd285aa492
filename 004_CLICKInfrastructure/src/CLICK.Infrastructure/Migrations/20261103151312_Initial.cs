using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CLICK.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ClickDbContext))]
    [Migration("20261103151312_Initial")]
    public partial class Initial : Migration
    {
    }
}
