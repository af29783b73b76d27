/*
 * Defines the catalogue sort choices: default order, or by name either way.
 */
using Microsoft.Data.Sqlite;
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.Data
{
    public enum CatalogueSort { Default, NameAsc, NameDesc }
}
