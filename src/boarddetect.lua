-- Board detection for autorun.config: issue is the board's revision from /proc/cpuinfo, nil where there is none.
local boarddetect = {}

local cpuinfo = io.open("/proc/cpuinfo", "r")
if cpuinfo then
	for line in cpuinfo:lines() do
		local revision = line:match("^Revision%s*:%s*(%x+)")
		if revision then
			boarddetect.issue = tonumber(revision, 16)
		end
	end
	cpuinfo:close()
end

return boarddetect
