-- Game hook placed by setup in Scripts/Hooks: loads the VR cockpit cursor library that setup
-- places in Scripts/CockpitCursor of the same profile.
package.cpath = package.cpath .. ";" .. lfs.writedir() .. [[Scripts\CockpitCursor\?.dll]]
require("CockpitCursor")
