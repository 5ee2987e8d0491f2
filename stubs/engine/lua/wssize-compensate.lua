-- Stand-in for the engine's Lua script of the same name, which the real engine ships;
-- it defines the desync function that the strategies name and leaves packets as they are.
function wssize_compensate(ctx, desync)
end
