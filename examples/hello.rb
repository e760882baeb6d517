puts "Hello, world!"
puts "Ruby, by way of C."
